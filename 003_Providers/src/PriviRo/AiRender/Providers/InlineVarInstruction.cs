/*
 * Holds one IL instruction whose operand is a 16-bit local-variable or argument index, as taken by
 * opcodes such as ldloc and starg.
 */
using PriviRo.AiRender.Core;

namespace PriviRo.AiRender.Providers
{
    public class InlineVarInstruction : ILInstruction
    {
        private ushort ordinal;

        public InlineVarInstruction(int offset, System.Reflection.Emit.OpCode opCode, ushort ordinal) : base(offset, opCode)
        {
            this.ordinal = ordinal;
        }

        public ushort Ordinal => ordinal;

        public override void Accept(ILInstructionVisitor visitor)
        {
            // Double dispatch hands the visitor this concrete type, so it can read Ordinal without
            // a cast.
            visitor.VisitInlineVarInst(this);
        }
    }
}

/*
 * Holds one IL instruction whose operand is a one-byte local-variable or argument index, the short
 * form used by opcodes such as ldloc.s.
 */
using PriviRo.AiRender.Core;

namespace PriviRo.AiRender.Providers
{
    public class ShortInlineVarInstruction : ILInstruction
    {
        private byte ordinal;

        public ShortInlineVarInstruction(int offset, System.Reflection.Emit.OpCode opCode, byte ordinal) : base(offset, opCode)
        {
            this.ordinal = ordinal;
        }

        public byte Ordinal => ordinal;

        public override void Accept(ILInstructionVisitor visitor)
        {
            // Routes to a separate handler from the 16-bit form, so visitors can tell the one-byte
            // and two-byte index encodings apart.
            visitor.VisitShortInlineVarInst(this);
        }
    }
}

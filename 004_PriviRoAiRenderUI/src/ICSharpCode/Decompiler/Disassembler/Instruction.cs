using System.Reflection.Emit;

namespace ICSharpCode.Decompiler.Disassembler
{
    /// <summary>
    /// An IL instruction at a byte offset in a method body.
    /// </summary>
    public abstract class Instruction
    {
        protected readonly int offset;
        protected readonly OpCode opCode;

        protected Instruction(int offset, OpCode opCode)
        {
            this.offset = offset;
            this.opCode = opCode;
        }

        public abstract void Accept(IInstructionVisitor visitor);
    }

    public interface IInstructionVisitor
    {
        void VisitInlineStringInst(InlineStringInst inst);

        void VisitInlineVarInst(InlineVarInst inst);

        void VisitShortInlineVarInst(ShortInlineVarInst inst);
    }

    /// <summary>
    /// Resolves metadata tokens of the method body being read.
    /// </summary>
    public interface IMethodBodyBlockResolver
    {
        string AsString(int token);
    }
}

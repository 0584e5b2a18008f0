namespace PriviRo.AiRender.Providers
{
    /// <summary>
    /// One IL instruction at a byte offset in a method body; subclasses add the operand.
    /// </summary>
    public abstract class ILInstruction
    {
        protected ILInstruction(int offset, System.Reflection.Emit.OpCode opCode)
        {
            Offset = offset;
            OpCode = opCode;
        }

        public int Offset { get; }

        public System.Reflection.Emit.OpCode OpCode { get; }

        public abstract void Accept(ILInstructionVisitor visitor);
    }
}

namespace PriviRo.AiRender.Providers
{
    /// <summary>
    /// Receives each instruction by its concrete operand form.
    /// </summary>
    public abstract class ILInstructionVisitor
    {
        public abstract void VisitInlineVarInst(InlineVarInstruction instruction);

        public abstract void VisitShortInlineVarInst(ShortInlineVarInstruction instruction);
    }
}

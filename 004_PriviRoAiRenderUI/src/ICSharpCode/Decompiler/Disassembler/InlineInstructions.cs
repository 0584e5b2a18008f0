/*
 * Models IL instructions with an inline operand: a string metadata token that becomes text only
 * when first read, and a variable ordinal kept in a 16-bit or an 8-bit form. Each class passes
 * itself to the visitor's matching Visit method, so callers can tell operand kinds apart without
 * type checks.
 */
using System;
using System.Reflection.Emit;
using System.Runtime.InteropServices.ComTypes;

using ICSharpCode.Decompiler.Disassembler;

namespace ICSharpCode.Decompiler.Disassembler
{
    public class InlineStringInst : Instruction
    {
        readonly IMethodBodyBlockResolver resolver;
        readonly int token;
        /// <summary>
        /// Cache for the resolved text; it stays null until String is first read.
        /// </summary>
        string s;

        public InlineStringInst(int offset, OpCode opCode, int token, IMethodBodyBlockResolver resolver)
            : base(offset, opCode)
        {
            this.resolver = resolver;
            this.token = token;
        }

        public string String
        {
            get
            {
                // Asks the resolver only on the first read and keeps the answer; if the resolver
                // returns null, the next read asks again.
                return s ?? (s = resolver.AsString(Token));
            }
        }

        public int Token
        {
            get
            {
                return token;
            }
        }

        public override void Accept(IInstructionVisitor visitor)
        {
            visitor.VisitInlineStringInst(this);
        }
    }

    /// <summary>
    /// An instruction that refers to a method variable.
    /// </summary>
    public class InlineVarInst : Instruction
    {
        /// <summary>
        /// The 16-bit form allows ordinals 0 to 65535.
        /// </summary>
        ushort ordinal;

        public InlineVarInst(int offset, OpCode opCode, ushort ordinal)
            : base(offset, opCode)
        {
            this.ordinal = ordinal;
        }

        public ushort Ordinal
        {
            get
            {
                return ordinal;
            }
        }

        public override void Accept(IInstructionVisitor visitor)
        {
            visitor.VisitInlineVarInst(this);
        }
    }

    public class ShortInlineVarInst : Instruction
    {
        /// <summary>
        /// The byte form limits the ordinal to 0 to 255.
        /// </summary>
        byte ordinal;

        public ShortInlineVarInst(int offset, OpCode opCode, byte ordinal)
            : base(offset, opCode)
        {
            this.ordinal = ordinal;
        }

        public byte Ordinal
        {
            get
            {
                return ordinal;
            }
        }

        public override void Accept(IInstructionVisitor visitor)
        {
            visitor.VisitShortInlineVarInst(this);
        }
    }
}

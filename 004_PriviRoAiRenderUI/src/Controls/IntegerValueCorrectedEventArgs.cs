/*
 * Event data holding one message string, set once by the constructor and read-only afterwards.
 */
using System;

namespace PriviRo.AiRender.UI.Controls;

public sealed class IntegerValueCorrectedEventArgs : EventArgs
{
    public IntegerValueCorrectedEventArgs(string message)
    {
        Message = message;
    }

    public string Message { get; }
}

using System.Collections.Generic;

namespace PriviRo.AiRender.Core.Models;

/// <summary>
/// An attachment of the data center: links a document object, by its id or its name, to the part
/// its user data names. The keywords say which objects it suits.
/// </summary>
public sealed class UserDataLink
{
    /// <summary>Id or name of the object the attachment belongs to.</summary>
    public string Owner { get; set; }

    /// <summary>Id of the part the attachment's user data links to.</summary>
    public string PartId { get; set; }

    public List<string> Keywords { get; set; } = new List<string>();
}

/*
 * Wraps a prompt template definition for display in a grouped list. The constructor computes every
 * derived value once: a group name and sort order looked up from the category key, a leaf title
 * with any repeated group prefix removed, and a "group / leaf" display path. The properties only
 * return these stored values.
 */
using System;
using System.Collections.Generic;
using PriviRo.AiRender.Core.PromptTemplates;

namespace PriviRo.AiRender.UI.ViewModels;

public sealed class PromptTemplateOptionViewModel
{
    private static readonly IReadOnlyDictionary<string, string> CategoryNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["architecture"] = "建筑",
        ["landscape"] = "景观",
        ["interior"] = "室内",
        ["urban"] = "城市设计",
        ["planning"] = "规划设计",
        ["video.camera"] = "视频运镜",
        ["video.scene"] = "视频场景",
        ["video.effect"] = "视频特效"
    };

    /// <summary>
    /// Video keys restart at 0, so their orders overlap those of the first five categories.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> CategoryOrders = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["architecture"] = 0,
        ["landscape"] = 1,
        ["interior"] = 2,
        ["urban"] = 3,
        ["planning"] = 4,
        ["video.camera"] = 0,
        ["video.scene"] = 1,
        ["video.effect"] = 2
    };

    private readonly PromptTemplateDefinition _definition;

    private readonly string _groupName;

    private readonly int _groupOrder;

    private readonly string _leafTitle;

    private readonly string _displayPath;

    public PromptTemplateOptionViewModel(PromptTemplateDefinition definition)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // Unknown categories fall back to the raw category key as their group name.
        _groupName = CategoryNames.TryGetValue(definition.Category, out string? groupName)
            ? groupName
            : definition.Category;
        // Unknown categories get int.MaxValue, so they sort after every known category.
        _groupOrder = CategoryOrders.TryGetValue(definition.Category, out int groupOrder)
            ? groupOrder
            : int.MaxValue;
        // This reads GroupName, so _groupName must already be assigned above. For example,
        // category "landscape" with title "景观 · X" gives leaf "X".
        string groupPrefix = GroupName + " · ";
        _leafTitle = definition.Title.StartsWith(groupPrefix, StringComparison.Ordinal)
            ? definition.Title.Substring(groupPrefix.Length)
            : definition.Title;
        // Built from the stripped leaf, so the group name appears only once in the path.
        _displayPath = GroupName + " / " + LeafTitle;
    }

    public PromptTemplateDefinition Definition => _definition;

    public string Id => Definition.Id;

    public string GroupKey => Definition.Category;

    public string GroupName => _groupName;

    public int GroupOrder => _groupOrder;

    public string LeafTitle => _leafTitle;

    public string DisplayPath => _displayPath;
}

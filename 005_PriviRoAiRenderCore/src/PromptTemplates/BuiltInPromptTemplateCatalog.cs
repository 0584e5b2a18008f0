/*
 * Loads the prompt template library from a JSON resource embedded in this assembly and keeps only
 * templates that pass validation. Load rejects any schema version other than 1, then passes each
 * template to Validate with the set of IDs accepted so far. Validate returns null for a good
 * template or a warning message for a bad one. Load collects accepted templates and warnings into
 * one result rather than throwing. Validate also replaces null collections on the checked template
 * with empty ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PriviRo.AiRender.Core.PromptTemplates
{
    public static class BuiltInPromptTemplateCatalog
    {
        public const string ResourceName = "PriviRo.AiRender.Core.PromptTemplates.Resources.templates.json";
        /// <summary>
        /// Looked up with ordinal comparison, so a category must match one of these exactly,
        /// including case.
        /// </summary>
        private static readonly HashSet<string> Categories = new HashSet<string>(StringComparer.Ordinal)
        {
            "architecture", "landscape", "interior", "urban", "planning",
            "video.camera", "video.scene", "video.effect"
        };
        /// <summary>
        /// A key must start with an ASCII letter, followed by letters, digits or underscores. For
        /// example, {{room_type}} captures room_type, while {{2x}} is not a placeholder.
        /// </summary>
        private static readonly Regex PlaceholderPattern = new Regex(@"\{\{([A-Za-z][A-Za-z0-9_]*)\}\}", RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public static PromptTemplateCatalogResult Load()
        {
            using var stream = typeof(BuiltInPromptTemplateCatalog).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("内置提示词资源缺失，无法加载提示词库。");
            using var reader = new StreamReader(stream);
            var catalog = JsonConvert.DeserializeObject<CatalogDocument>(reader.ReadToEnd())
                ?? throw new InvalidOperationException("内置提示词资源为空。");
            if (catalog.SchemaVersion != 1) throw new InvalidOperationException($"不支持的提示词库版本：{catalog.SchemaVersion}。");

            var templates = new List<PromptTemplateDefinition>();
            var warnings = new List<string>();
            // Case-insensitive, so IDs that differ only in case count as duplicates. Only accepted
            // templates are added, so a rejected template does not block a later one with the same
            // ID.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var template in catalog.Templates ?? new List<PromptTemplateDefinition>())
            {
                var issue = Validate(template, ids);
                if (issue == null) { templates.Add(template); ids.Add(template.Id); }
                else warnings.Add(issue);
            }
            return new PromptTemplateCatalogResult { Templates = templates, Warnings = warnings };
        }

        private static string Validate(PromptTemplateDefinition template, HashSet<string> ids)
        {
            if (string.IsNullOrWhiteSpace(template.Id)) return "跳过无 ID 的提示词模板。";
            // Add followed by Remove tests for a duplicate without recording the ID; Load records
            // it only after the whole template passes.
            if (!ids.Add(template.Id)) return $"跳过重复模板 ID：{template.Id}。";
            ids.Remove(template.Id);
            if (!Categories.Contains(template.Category)) return $"模板 {template.Id} 的分类无效。";
            if (template.MediaType != "image" && template.MediaType != "video") return $"模板 {template.Id} 的媒体类型无效。";
            if (string.IsNullOrWhiteSpace(template.Title)) return $"模板 {template.Id} 缺少标题。";
            // Length counts UTF-16 code units, so a 59-unit or 401-unit body is rejected.
            if (template.Body == null || template.Body.Length < 60 || template.Body.Length > 400) return $"模板 {template.Id} 的正文长度应为 60～400 字。";
            template.Tags ??= new List<string>();
            template.Variables ??= new List<PromptTemplateVariableDefinition>();
            template.Requirements ??= new PromptTemplateRequirements();
            var variables = new HashSet<string>(StringComparer.Ordinal);
            foreach (var variable in template.Variables)
            {
                if (string.IsNullOrWhiteSpace(variable.Key) || !variables.Add(variable.Key)) return $"模板 {template.Id} 的变量键无效或重复。";
                if (string.IsNullOrWhiteSpace(variable.Label)) return $"模板 {template.Id} 的变量 {variable.Key} 缺少标签。";
                if (variable.Type != "enum") return $"模板 {template.Id} 的变量 {variable.Key} 必须使用枚举下拉。";
                variable.Values ??= new List<string>();
                variable.Examples ??= new List<string>();
                // Values must be non-empty, free of blanks and duplicates, and contain Default
                // exactly; a null Default fails the Contains check.
                if (variable.Values.Count == 0 || variable.Values.Any(string.IsNullOrWhiteSpace)
                    || variable.Values.Distinct(StringComparer.Ordinal).Count() != variable.Values.Count || !variable.Values.Contains(variable.Default, StringComparer.Ordinal))
                    return $"模板 {template.Id} 的枚举变量 {variable.Key} 缺少有效默认值。";
            }
            // Distinct collapses repeated uses, so {{style}} appearing twice counts once.
            var placeholders = PlaceholderPattern.Matches(template.Body).Cast<Match>().Select(match => match.Groups[1].Value).Distinct(StringComparer.Ordinal).ToArray();
            // The check runs in both directions. A body using {{style}} with no style variable
            // fails, and so does a declared variable that the body never uses.
            if (placeholders.Any(key => !variables.Contains(key)) || variables.Any(key => !placeholders.Contains(key, StringComparer.Ordinal)))
                return $"模板 {template.Id} 的正文占位符与变量定义不一致。";
            return null;
        }

        private sealed class CatalogDocument
        {
            public int SchemaVersion { get; set; }
            public List<PromptTemplateDefinition> Templates { get; set; } = new List<PromptTemplateDefinition>();
        }
    }
}

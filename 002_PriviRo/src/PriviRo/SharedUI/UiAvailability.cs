using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PriviRo.SketchUpLiveSync;

namespace PriviRo.SharedUI
{
    public enum PanelLifecycleState
    {
        Closed,
        Open
    }

    /// <summary>
    /// A control of the panel and the region it sits in.
    /// </summary>
    public sealed class UiAvailabilityRegion
    {
        public string Id { get; set; }
        public string Region { get; set; }
    }

    public sealed class UiAvailabilityInput
    {
        public PanelLifecycleState Lifecycle { get; set; }
        public string OperationState { get; set; }
        public bool BlockingDialogOpen { get; set; }
        public bool ModalDialogOpen { get; set; }
        public bool GlobalProgressActive { get; set; }
        public bool RequiredVersionSatisfied { get; set; }
        public UiAvailabilityRegion[] Controls { get; set; }
    }

    /// <summary>
    /// Reasons holds, per control id, why the control is unavailable.
    /// </summary>
    public sealed class UiAvailabilityState
    {
        public bool MayOpen { get; set; }
        public string DefaultReason { get; set; }
        public IDictionary<string, string> Reasons { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class UiAvailabilityGate
    {
        /// <summary>
        /// The first failing condition gives the reason, in this order: panel not open, a dialog
        /// open, work in progress, version too old. While the panel may not open, every control
        /// carries that reason.
        /// </summary>
        public UiAvailabilityState Evaluate(UiAvailabilityInput input)
        {
            string reason = input.Lifecycle != PanelLifecycleState.Open ? "panel_closed"
                : input.BlockingDialogOpen || input.ModalDialogOpen ? "dialog_open"
                : input.GlobalProgressActive || !string.Equals(input.OperationState, "idle", StringComparison.OrdinalIgnoreCase) ? "busy"
                : !input.RequiredVersionSatisfied ? "update_required"
                : null;
            var state = new UiAvailabilityState { MayOpen = reason == null, DefaultReason = reason };
            foreach (var control in input.Controls ?? new UiAvailabilityRegion[0])
            {
                if (reason != null)
                {
                    state.Reasons[control.Id] = reason;
                }
            }
            return state;
        }
    }

    /// <summary>
    /// The helper surface's controls.
    /// </summary>
    public static class HelperSurfaceUiGraph
    {
        public static class Controls
        {
            public static readonly UiAvailabilityRegion QuickSendSketchUp = new UiAvailabilityRegion { Id = "quick-sketchup", Region = "capability" };
        }

        /// <summary>
        /// The reason the state gives for the control, else the fallback.
        /// </summary>
        public static string AvailabilityReason(UiAvailabilityState state, UiAvailabilityRegion control, string fallback)
        {
            string reason;
            return state.Reasons.TryGetValue(control.Id, out reason) ? reason : fallback;
        }
    }

    /// <summary>
    /// Panel settings, kept as panel-settings.json in the plug-in's folder under
    /// LocalApplicationData; a missing or unreadable file gives the defaults.
    /// </summary>
    public sealed class NativePanelSettings
    {
        public string LanguagePreference { get; set; }

        public static NativePanelSettings Load()
        {
            return SettingsFile.Load<NativePanelSettings>(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriviRo", "panel-settings.json"));
        }
    }

    public static class UiCopy
    {
        /// <summary>
        /// "auto" follows the UI culture; Chinese for zh, English otherwise.
        /// </summary>
        public static string UpdateAvailable(string languagePreference, string commandName, string reason)
        {
            var language = string.Equals(languagePreference, "auto", StringComparison.OrdinalIgnoreCase) ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : languagePreference;
            return language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? commandName + " 需要更新后才能使用（" + reason + "）"
                : commandName + " needs an update before it can be used (" + reason + ")";
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using PriviRo;
using PriviRo.SketchUpLiveSync;

namespace Analysis
{
    internal enum ExtensionStatus
    {
        NotInstalled,
        Installed,
        Outdated
    }

    /// <summary>
    /// Who put the bridge loader into SketchUp's Plugins folder: the doctor's installer keeps a
    /// copy of the package it installed beside the loader, anything else is Other.
    /// </summary>
    internal enum LoaderOwnership
    {
        None,
        PriviRo,
        Other
    }

    /// <summary>
    /// The doctor's report on the SketchUp bridge extension and the live sync link.
    /// </summary>
    internal sealed class DoctorReport
    {
        public string Message { get; set; }
        public bool IsHealthy { get; set; }
        public ExtensionStatus Status { get; set; }
        public string ExtensionVersion { get; set; }
        public string ExtensionPath { get; set; }
        public LoaderOwnership LoaderOwnership { get; set; }
        public List<string> ExistingInstallations { get; set; } = new List<string>();
        public string BridgeRoot { get; set; }
        public bool AutoFixAttempted { get; set; }
        public List<string> AutoFixSteps { get; set; } = new List<string>();
        public ExtensionStatus PostAutoFixCheck { get; set; }
        public string ResourceError { get; set; }
        public string RuntimeError { get; set; }
    }

    internal sealed class AutoFixResult
    {
    }

    /// <summary>
    /// Texts, the check and the repair behind the live sync doctor dialog.
    /// </summary>
    internal static class SyncDoctor
    {
        private const string Loader = "PriviRo_Bridge.rb";
        private const string Package = "PriviRo_Bridge.rbz";
        private static DoctorReport last;
        private static DoctorReport lastFix;

        private static string BridgeRoot
        {
            get { return Path.Combine(IpcConstants.RootPath, "Bridge"); }
        }

        private static string BundledPackage
        {
            get { return Path.Combine(BridgeRoot, "extension", Package); }
        }

        /// <summary>
        /// The text for the key from the string resources; the key itself when they have none.
        /// </summary>
        public static string Text(string key)
        {
            return StringResources.Manager.GetString(key, StringResources.Culture) ?? key;
        }

        public static string Format(string key, string arg)
        {
            var format = StringResources.Manager.GetString(key, StringResources.Culture);
            return format != null ? string.Format(format, arg) : key + ": " + arg;
        }

        public static string StatusText(ExtensionStatus status)
        {
            return status.ToString();
        }

        public static string OwnershipText(LoaderOwnership ownership)
        {
            return ownership.ToString();
        }

        /// <summary>
        /// Auto-fix is offered when the last check found a problem and the package to install is
        /// there.
        /// </summary>
        public static bool CanAutoFix()
        {
            var result = last;
            return result != null && !result.IsHealthy && result.ResourceError == null;
        }

        /// <summary>
        /// Finds the bridge in every SketchUp Plugins folder, compares the installed package with
        /// the bundled one, and checks that this instance serves the link.
        /// </summary>
        public static DoctorReport Check()
        {
            var result = new DoctorReport { BridgeRoot = BridgeRoot };
            result.ExistingInstallations.AddRange(PluginFolders().Where(folder => File.Exists(Path.Combine(folder, Loader))));
            if (result.ExistingInstallations.Count > 0)
            {
                var copy = Path.Combine(result.ExistingInstallations[0], "PriviRo_Bridge", Package);
                result.ExtensionPath = File.Exists(copy) ? copy : null;
                result.LoaderOwnership = File.Exists(copy) ? LoaderOwnership.PriviRo : LoaderOwnership.Other;
            }
            if (!File.Exists(BundledPackage))
            {
                result.ResourceError = BundledPackage;
            }
            result.Status = result.ExistingInstallations.Count == 0 ? ExtensionStatus.NotInstalled
                : result.ResourceError == null && FileHash.Sha256(result.ExtensionPath ?? string.Empty) != FileHash.Sha256(BundledPackage) ? ExtensionStatus.Outdated
                : ExtensionStatus.Installed;

            var live = PriviRoPlugIn.Instance != null ? PriviRoPlugIn.Instance.LiveSync : null;
            if (live == null)
            {
                result.RuntimeError = "live sync is not running";
            }
            else
            {
                var sketchUp = live.Registry.ResolveTarget("SketchUp");
                result.ExtensionVersion = sketchUp != null ? sketchUp.Version : null;
            }
            var fix = lastFix;
            if (fix != null)
            {
                result.AutoFixAttempted = true;
                result.AutoFixSteps = fix.AutoFixSteps;
                result.PostAutoFixCheck = fix.PostAutoFixCheck;
            }
            result.IsHealthy = result.Status == ExtensionStatus.Installed && result.ResourceError == null && result.RuntimeError == null;
            result.Message = "status=" + result.Status + "; version=" + (result.ExtensionVersion ?? "-") + "; path=" + (result.ExtensionPath ?? "-")
                + "; loader=" + result.LoaderOwnership + "; installations=" + string.Join(", ", result.ExistingInstallations)
                + "; resource error=" + (result.ResourceError ?? "-") + "; runtime error=" + (result.RuntimeError ?? "-");
            last = result;
            return result;
        }

        /// <summary>
        /// Installs the bundled package into every SketchUp Plugins folder: its files are unpacked
        /// there and the package is kept beside the loader. The check is then run again.
        /// </summary>
        public static void AutoFix()
        {
            var fix = new DoctorReport();
            var folders = PluginFolders().ToList();
            if (!File.Exists(BundledPackage))
            {
                fix.AutoFixSteps.Add("missing " + BundledPackage);
            }
            else if (folders.Count == 0)
            {
                fix.AutoFixSteps.Add("no SketchUp Plugins folder");
            }
            else
            {
                foreach (var folder in folders)
                {
                    using (var archive = ZipFile.OpenRead(BundledPackage))
                    {
                        foreach (var entry in archive.Entries.Where(item => item.Name.Length > 0))
                        {
                            var target = Path.Combine(folder, entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            entry.ExtractToFile(target, true);
                        }
                    }
                    Directory.CreateDirectory(Path.Combine(folder, "PriviRo_Bridge"));
                    File.Copy(BundledPackage, Path.Combine(folder, "PriviRo_Bridge", Package), true);
                    fix.AutoFixSteps.Add("installed " + folder);
                }
            }
            lastFix = null;
            fix.PostAutoFixCheck = Check().Status;
            lastFix = fix;
        }

        /// <summary>
        /// The user Plugins folder of each SketchUp version that has one.
        /// </summary>
        private static IEnumerable<string> PluginFolders()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SketchUp");
            if (!Directory.Exists(root))
            {
                return new string[0];
            }
            return Directory.GetDirectories(root, "SketchUp *").Select(folder => Path.Combine(folder, "SketchUp", "Plugins")).Where(Directory.Exists).OrderByDescending(folder => folder);
        }
    }

    internal static class FileHash
    {
        /// <summary>
        /// The file's SHA-256 as lower-case hex, or "-" when there is no such file.
        /// </summary>
        public static string Sha256(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return "-";
            }
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }
    }

    internal static class SketchupLiveSyncDoctor
    {
        /// <summary>
        /// Refresh: checks again, so the next auto-fix offer follows the current state.
        /// </summary>
        public static void Refresh()
        {
            SyncDoctor.Check();
        }
    }
}

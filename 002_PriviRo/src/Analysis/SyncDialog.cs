/*
 * Runs a health check of the SketchUp live-sync setup on a background thread and shows the
 * formatted result in a resizable, always-on-top dialog. The constructor builds the layout and
 * starts the first check. RunCheck and the Auto-fix and Refresh handlers do their slow work on
 * thread-pool tasks, then send every control update back through Application.Instance.AsyncInvoke.
 * The isChecking flag stops checks from overlapping, and both action buttons stay disabled while a
 * check runs. The button row's visibility is reset by SetStatus and then restored by
 * UpdateAutoFixVisibility, so the two must run in that order.
 */
using Eto.Drawing;
using Eto.Forms;
using PriviRo.AiRender.Providers;
using PriviRo.AiRender.UI;
using System;
using System.IO;
using System.Text;
using Analysis;
using Markers;
using Application = Eto.Forms.Application;
using Button = Eto.Forms.Button;

namespace Analysis
{
    internal sealed partial class SyncDialog : Dialog
    {
        private const int DialogWidth = 520;

        private Label statusLabel;

        private Button autoFixButton;

        private Button refreshButton;

        /// <summary>
        /// Holds the raw DoctorReport.Message from the last successful check. CopyReport uses it in
        /// place of the formatted label text when it is set.
        /// </summary>
        private string reportText;

        /// <summary>
        /// Set at the start of RunCheck and cleared at the end of its continuation. Calls to
        /// RunCheck while it is set return without doing anything.
        /// </summary>
        private bool isChecking;

        public SyncDialog()
        {
            base.Title = SyncDoctor.Text("common.appName");
            base.ClientSize = new Size(DialogWidth, 330);
            base.MinimumSize = new Size(480, 300);
            base.Resizable = true;
            base.ShowInTaskbar = false;
            base.Topmost = true;
            base.Padding = new Padding(18);
            // Declared here because it is assigned inside the layout initializer below. Its Click
            // handler is wired up only after the initializer has run.
            Button closeButton;
            StackLayout stackLayout = new StackLayout
            {
                Orientation = Eto.Forms.Orientation.Vertical,
                Spacing = 12,
                HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
                VerticalContentAlignment = Eto.Forms.VerticalAlignment.Stretch,
                Items = {
                    {
                        CreateLabel("SketchUpLiveSync.Onboarding.Doctor.Subtitle", -1),
                        false
                    },
                    {
                        (statusLabel = new Label
                        {
                            Text = SyncDoctor.Text("SketchUpLiveSync.Onboarding.Doctor.Checking"),
                            Wrap = WrapMode.Word
                        }),
                        true
                    },
                    {
                        new TableLayout(CreateButtonRow(autoFixButton = new Button
                        {
                            Text = SyncDoctor.Text("SketchUpLiveSync.Onboarding.Doctor.AutoFix"),
                            Width = 128,
                            Height = 30
                        }, refreshButton = new Button
                        {
                            Text = SyncDoctor.Text("SketchUpLiveSync.Onboarding.Doctor.Refresh"),
                            Width = 128,
                            Height = 30
                        }, closeButton = new Button
                        {
                            Text = SyncDoctor.Text("common.close"),
                            Width = 96,
                            Height = 30
                        })),
                        false
                    }
                }
            };
            autoFixButton.Click += OnAutoFixClick;
            refreshButton.Click += OnRefreshClick;
            closeButton.Click += (sender, e) => Close();
            // Must come after the initializer, because RunCheck reads autoFixButton and
            // refreshButton. Calling it earlier would dereference null fields.
            RunCheck();
            base.Content = stackLayout;
            // RunCheck's SetStatus call hid the auto-fix button. Showing the dialog makes it
            // visible again whenever SyncDoctor.CanAutoFix allows.
            base.Shown += (sender, e) => UpdateAutoFixVisibility();
        }

        private void RunCheck()
        {
            if (isChecking)
            {
                return;
            }
            isChecking = true;
            autoFixButton.Enabled = false;
            refreshButton.Enabled = false;
            SetStatus(SyncDoctor.Text("SketchUpLiveSync.Onboarding.Doctor.Checking"), null);
            // The continuation runs on a pool thread, not the UI thread. Every label and button
            // change inside it is therefore queued through AsyncInvoke.
            System.Threading.Tasks.Task.Run(() => SyncDoctor.Check()).ContinueWith((System.Threading.Tasks.Task<DoctorReport> task) => {
                                          // On failure the buttons come back and the status shows
                                          // the error.
                                          if (task.IsFaulted)
                                          {
                                              Application.Instance.AsyncInvoke((Action)delegate {
                                                  // GetBaseException unwraps the AggregateException
                                                  // that Task wraps around the failure, so the user
                                                  // sees the inner message.
                                                  SetStatus(SyncDoctor.Format("SketchUpLiveSync.Onboarding.Runtime.Failed", task.Exception.GetBaseException().Message), null);
                                                  autoFixButton.Enabled = true;
                                                  refreshButton.Enabled = true;
                                              });
                                          }
                                          else
                                          {    
                                              // Read on the continuation thread. The task is not
                                              // faulted here, so Result returns the report without
                                              // throwing.
                                              DoctorReport result = task.Result;
                                              Application.Instance.AsyncInvoke((Action)delegate {                                              
                                                  reportText = result.Message;
                                                  SetStatus(BuildReport(result), null);
                                                  // SetStatus has just hidden the button. This
                                                  // restores it based on CanAutoFix, not on the
                                                  // report.
                                                  UpdateAutoFixVisibility();
                                                  // Auto-fix is clickable only for an unhealthy
                                                  // report. A healthy report can leave the button
                                                  // visible but disabled.
                                                  autoFixButton.Enabled = !result.IsHealthy;
                                                  refreshButton.Enabled = true;
                                              });
                                          }
                                          // Cleared on the pool thread right after the UI update
                                          // is queued, which can happen before the queued delegate
                                          // runs.
                                          isChecking = false;
                                      });
        }

        private void CopyReport()
        {
            // Copies nothing while the label is blank. Otherwise it prefers reportText and falls
            // back to the displayed text.
            if (!string.IsNullOrWhiteSpace(statusLabel.Text))
            {
                Clipboard.Instance.Text = (reportText ?? statusLabel.Text);
            }
        }

        private void UpdateAutoFixVisibility()
        {
            autoFixButton.Visible = SyncDoctor.CanAutoFix();
        }

        /// <summary>
        /// The status goes into statusLabel. A null fixAction hides the auto-fix button.
        /// </summary>
        private void SetStatus(string text, Func<AutoFixResult> fixAction)
        {
            statusLabel.Text = text;
            // Every current caller passes null, so each status update hides the auto-fix button
            // until UpdateAutoFixVisibility runs.
            autoFixButton.Visible = (fixAction != null);
        }

        /// <summary>
        /// Builds one line per fact in a fixed order. A missing version or a blank path shows "-".
        /// Optional lines for hashes, auto-fix results and errors appear only when their data is
        /// present.
        /// </summary>
        private string BuildReport(DoctorReport result)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(SyncDoctor.Text("common.appName"));
            stringBuilder.AppendLine(SyncDoctor.Text("SketchUpLiveSync.Onboarding.Title"));
            stringBuilder.AppendLine(SyncDoctor.Text(result.IsHealthy ? "SketchUpLiveSync.Onboarding.Doctor.Healthy.Yes" : "SketchUpLiveSync.Onboarding.Doctor.Healthy.No"));
            stringBuilder.AppendLine(SyncDoctor.Text("SketchUpLiveSync.Onboarding.Doctor.ExtensionStatus") + ": " + SyncDoctor.StatusText(result.Status));
            stringBuilder.AppendLine(SyncDoctor.Text("SketchUpLiveSync.Onboarding.Doctor.ExtensionVersion") + ": " + (result.ExtensionVersion ?? "-"));
            stringBuilder.AppendLine(SyncDoctor.Text("SketchUpLiveSync.Onboarding.Doctor.ExtensionPath") + ": " + ((!string.IsNullOrWhiteSpace(result.ExtensionPath)) ? result.ExtensionPath : "-"));
            // Hash lines appear only when the path is set or the bridge folder exists. FileHash.Sha256 is
            // never called with a blank extension path or a bridge folder that does not exist.
            if (!string.IsNullOrWhiteSpace(result.ExtensionPath))
            {
                stringBuilder.AppendLine(SyncDoctor.Format("SketchUpLiveSync.Onboarding.Doctor.LocalRbzHash", FileHash.Sha256(result.ExtensionPath)));
            }
            stringBuilder.AppendLine(SyncDoctor.Text("SketchUpLiveSync.Onboarding.Doctor.LoaderOwnership") + ": " + SyncDoctor.OwnershipText(result.LoaderOwnership));
            // With no earlier installations the line reads "-". Otherwise the entries are joined
            // with ", ", for example "A, B".
            stringBuilder.AppendLine(SyncDoctor.Text("SketchUpLiveSync.Onboarding.Doctor.ExistingInstallations") + ": " + ((result.ExistingInstallations.Count == 0) ? "-" : string.Join(", ", result.ExistingInstallations)));
            if (Directory.Exists(result.BridgeRoot))
            {
                // Hashes the bundled PriviRo_Bridge.rbz found under BridgeRoot/extension, so it
                // can be compared with the local hash printed above.
                stringBuilder.AppendLine(SyncDoctor.Format("SketchUpLiveSync.Onboarding.Doctor.RbzHash", FileHash.Sha256(Path.Combine(result.BridgeRoot, "extension", "PriviRo_Bridge.rbz"))));
            }
            if (result.AutoFixAttempted)
            {
                // Lists the steps the auto-fix took, joined with ", ". After " -> " comes the
                // status from the check that ran after the fix.
                stringBuilder.AppendLine(SyncDoctor.Format("SketchUpLiveSync.Onboarding.Doctor.AutoFix.Summary", string.Join(", ", result.AutoFixSteps.ToArray())) + " -> " + SyncDoctor.StatusText(result.PostAutoFixCheck));
            }
            if (!string.IsNullOrWhiteSpace(result.ResourceError))
            {
                stringBuilder.AppendLine(SyncDoctor.Format("SketchUpLiveSync.Onboarding.Resource.Failed", result.ResourceError));
            }
            if (!string.IsNullOrWhiteSpace(result.RuntimeError))
            {
                stringBuilder.AppendLine(SyncDoctor.Format("SketchUpLiveSync.Onboarding.Runtime.Failed", result.RuntimeError));
            }
            // TrimEnd removes the newline added by the last AppendLine, so the label does not end
            // with a blank line.
            return stringBuilder.ToString().TrimEnd();
        }

        private void OnAutoFixClick(object sender, EventArgs e)
        {
            // AutoFix runs off the UI thread. The completion message and the new check are then
            // queued back to the UI thread, in that order.
            System.Threading.Tasks.Task.Run(() => {
                                              SyncDoctor.AutoFix();
                                              Application.Instance.AsyncInvoke((Action)delegate {
                                                  Rhino.UI.Dialogs.ShowMessage(SyncDoctor.Text("SketchUpLiveSync.Onboarding.Doctor.AutoFix.Completed"), SyncDoctor.Text("SketchUpLiveSync.Onboarding.Title"));
                                                  RunCheck();
                                              });
                                          });
        }

        private void OnRefreshClick(object sender, EventArgs e)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                // A failure is shown to the user, and the check below still runs and shows its report.
                try { SketchupLiveSyncDoctor.Refresh(); }
                catch (Exception ex) { Application.Instance.AsyncInvoke((Action)(() => Rhino.UI.Dialogs.ShowMessage(SyncDoctor.Format("SketchUpLiveSync.Onboarding.Runtime.Failed", ex.Message), SyncDoctor.Text("SketchUpLiveSync.Onboarding.Title")))); }
                // Queued whether or not Refresh threw, so the dialog always shows a fresh report
                // afterwards.
                Application.Instance.AsyncInvoke((Action)(() => RunCheck()));
            });
        }
    }
}

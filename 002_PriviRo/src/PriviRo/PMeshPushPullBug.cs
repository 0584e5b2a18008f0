/*
 * Each run of the command flips the static DebugEnabled flag and prints which input mode is now
 * active.
 */
using Rhino;
using Rhino.Commands;

namespace PriviRo
{
    /// <summary>
    /// PMeshPushPullBug - 推拉命令的调试开关
    /// 打开后 pOffsetPushPull / pOffsetPushPullMul 从命令行选项读取参数，不弹出参数面板；再次运行则关闭。
    /// </summary>
    public class PMeshPushPullBug : Command
    {
        /// <summary>
        /// The flag is static and not saved, so it is shared by all documents and starts false in
        /// every session.
        /// </summary>
        public static bool DebugEnabled { get; set; }

        public override string EnglishName => "PMeshPushPullBug";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            DebugEnabled = !DebugEnabled;
            RhinoApp.WriteLine(DebugEnabled ? "PMeshPushPullBug: 推拉参数改用命令行选项。" : "PMeshPushPullBug: 推拉参数使用参数面板。");
            return Result.Success;
        }
    }
}

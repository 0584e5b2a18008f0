using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace PriviRo.AutoCADLiveSync
{
    public sealed class SendToRhinoCommand
    {
        /// <summary>
        /// Sends the pick-first selection to Rhino. UsePickSet keeps the selection made before the
        /// command; errors, such as no selection or no Rhino, are written to the command line.
        /// </summary>
        [CommandMethod("pSendToRhino", CommandFlags.UsePickSet)]
        public void SendToRhino()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var ids = new ObjectIdCollection();
            PromptSelectionResult selection = document.Editor.SelectImplied();
            if (selection.Status == PromptStatus.OK)
                foreach (ObjectId id in selection.Value.GetObjectIds()) ids.Add(id);
            try
            {
                if (AutoCADLiveSyncApplication.Runtime == null) throw new InvalidOperationException("AutoCAD LiveSync 未加载。");
                AutoCADLiveSyncApplication.Runtime.SendSelectionToRhino(document.Database, ids);
                document.Editor.WriteMessage("\n已发送 " + ids.Count + " 个对象到 Rhino。\n");
            }
            catch (Exception ex)
            {
                document.Editor.WriteMessage("\n" + ex.Message + "\n");
            }
        }
    }
}

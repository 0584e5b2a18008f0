using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace PriviRo
{
    /// <summary>
    /// Picks the part objects a command works on. Pick returns the getter's result; on Object the
    /// picked objects are in PickedPartObjects.
    /// </summary>
    public class PartsPickTool : IDisposable
    {
        public List<PickedPartObject> PickedPartObjects { get; } = new List<PickedPartObject>();

        public GetResult Pick()
        {
            PickedPartObjects.Clear();

            var go = new GetObject();
            go.SetCommandPrompt("Select objects");
            go.GroupSelect = true;
            var result = go.GetMultiple(1, 0);

            if (result == GetResult.Object)
            {
                for (int i = 0; i < go.ObjectCount; i++)
                    PickedPartObjects.Add(new PickedPartObject(go.Object(i).Object()));
            }

            return result;
        }

        public void Dispose()
        {
            PickedPartObjects.Clear();
        }
    }

    /// <summary>
    /// One picked part: the document object and its id.
    /// </summary>
    public class PickedPartObject
    {
        public PickedPartObject(RhinoObject rhinoObject)
        {
            RhinoObject = rhinoObject;
            ObjectId = rhinoObject.Id;
        }

        public RhinoObject RhinoObject { get; }

        public Guid ObjectId { get; }
    }
}

// Part of the stand-in for the CAD host's Rhino.RhinoDoc: undo records. A record keeps the custom
// undo handlers added while it is open; undoing the record runs them.
using System;
using System.Collections.Generic;
using Rhino.Commands;

namespace Rhino
{
    public partial class RhinoDoc
    {
        sealed class UndoRecord
        {
            internal uint SerialNumber;
            internal string Description;
            internal readonly List<EventHandler<CustomUndoEventArgs>> Handlers = new List<EventHandler<CustomUndoEventArgs>>();
        }

        static uint lastUndoSerialNumber;
        readonly Stack<UndoRecord> undoRecords = new Stack<UndoRecord>();
        UndoRecord openRecord;

        public uint BeginUndoRecord(string description)
        {
            openRecord = new UndoRecord { SerialNumber = ++lastUndoSerialNumber, Description = description };
            return openRecord.SerialNumber;
        }

        /// <summary>False when no undo record is open.</summary>
        public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> handler)
        {
            if (openRecord == null) return false;
            openRecord.Handlers.Add(handler);
            return true;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (openRecord == null || openRecord.SerialNumber != undoRecordSerialNumber) return false;
            undoRecords.Push(openRecord);
            openRecord = null;
            return true;
        }

        /// <summary>Undoes the last record: the description, or null when there is nothing to undo.</summary>
        internal string Undo()
        {
            if (undoRecords.Count == 0) return null;
            var record = undoRecords.Pop();
            foreach (var handler in record.Handlers)
                handler(this, new CustomUndoEventArgs(this, record.SerialNumber));
            return record.Description;
        }
    }
}

// Stand-in for the AutoCAD database API (Autodesk.AutoCAD.DatabaseServices): a plain in-memory
// database of block records, lines and block references, with transactions that take back their
// changes unless committed. SaveAs and ReadDwgFile write and read the stand-in's own small text
// format, not real DWG. Only the members the plug-in, its host and the tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum FileOpenMode { OpenForReadAndAllShare }

    public enum DwgVersion { AC1027 }

    public enum DuplicateRecordCloning { Ignore }

    public enum UnitsValue { Undefined, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers, Microinches, Mils, Yards, Angstroms, Nanometers, Microns, Decimeters, Decameters, Hectometers, Gigameters, AstronomicalUnits, LightYears, Parsecs }

    public struct ObjectId
    {
        internal ObjectId(Database database, long handle) { Database = database; Handle = handle; }
        internal Database Database { get; }
        internal long Handle { get; }
        public static ObjectId Null { get { return default(ObjectId); } }
        public bool IsNull { get { return Database == null; } }
        public bool IsValid { get { return Database != null && Database.Objects.ContainsKey(Handle); } }
        /// <summary>An object leaves this database when it is erased (or its adding is undone).</summary>
        public bool IsErased { get { return !IsNull && !IsValid; } }

        internal DBObject Target
        {
            get
            {
                DBObject obj;
                if (Database == null || !Database.Objects.TryGetValue(Handle, out obj)) throw new InvalidOperationException("eInvalidObjectId " + Handle);
                return obj;
            }
        }

        public override string ToString() { return Handle.ToString(CultureInfo.InvariantCulture); }
    }

    public sealed class ObjectIdCollection
    {
        internal readonly List<ObjectId> Items = new List<ObjectId>();
        public int Count { get { return Items.Count; } }
        public int Add(ObjectId id) { Items.Add(id); return Items.Count - 1; }
    }

    public sealed class IdMapping
    {
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        /// <summary>
        /// The box becomes the one around the eight transformed corners.
        /// </summary>
        public void TransformBy(Matrix3d transform)
        {
            Point3d a = MinPoint, b = MaxPoint;
            var corners = new List<Point3d>();
            foreach (double x in new[] { a.X, b.X }) foreach (double y in new[] { a.Y, b.Y }) foreach (double z in new[] { a.Z, b.Z }) corners.Add(transform.Apply(new Point3d(x, y, z)));
            this = Of(corners);
        }

        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            Point3d[] p = points.ToArray();
            return new Extents3d(new Point3d(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), new Point3d(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)));
        }

        public override string ToString() { return MinPoint + "-" + MaxPoint; }
    }

    public abstract class DBObject
    {
        internal Database OwnerDatabase;
        internal long Handle;
        /// <summary>
        /// A newly created object is open for write; GetObject sets this from the open mode.
        /// </summary>
        internal bool WriteEnabled = true;

        public ObjectId ObjectId { get { return OwnerDatabase == null ? ObjectId.Null : new ObjectId(OwnerDatabase, Handle); } }

        public void UpgradeOpen() { WriteEnabled = true; }

        internal void CheckWrite() { if (!WriteEnabled) throw new InvalidOperationException("eNotOpenForWrite"); }
    }

    public sealed class Database : IDisposable
    {
        private const string FileHeader = "PRIVIRO-STANDIN-DWG";
        internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        internal readonly List<Transaction> OpenTransactions = new List<Transaction>();
        private long _nextHandle = 1;

        /// <summary>
        /// This stub ignores both arguments and always builds a database holding only a block table
        /// with a single model-space record. In AutoCAD, passing false for buildDefaultDrawing
        /// gives an empty database meant to be filled by ReadDwgFile, and a default drawing also
        /// has paper space.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            var table = new BlockTable();
            BlockTableId = Register(table);
            table.AddRecord(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        }

        public ObjectId BlockTableId { get; }
        public UnitsValue Insunits { get; set; }
        public TransactionManager TransactionManager { get; }
        internal BlockTable Table { get { return (BlockTable)BlockTableId.Target; } }

        internal ObjectId Register(DBObject obj)
        {
            if (obj.OwnerDatabase != null) throw new InvalidOperationException("eAlreadyInDb");
            long handle = _nextHandle++;
            obj.OwnerDatabase = this;
            obj.Handle = handle;
            Objects[handle] = obj;
            Changed(() => { Objects.Remove(handle); obj.OwnerDatabase = null; });
            return obj.ObjectId;
        }

        /// <summary>
        /// Records how to take a change back if the innermost open transaction ends without Commit.
        /// </summary>
        internal void Changed(Action undo)
        {
            if (OpenTransactions.Count > 0) OpenTransactions[OpenTransactions.Count - 1].Undo.Add(undo);
        }

        public Database Wblock(ObjectIdCollection ids, Point3d basePoint)
        {
            var result = new Database(true, true);
            var modelSpace = (BlockTableRecord)result.Table[BlockTableRecord.ModelSpace].Target;
            foreach (ObjectId id in ids.Items) modelSpace.Append(((Entity)id.Target).CloneInto(result, Point3d.Origin - basePoint));
            return result;
        }

        /// <summary>
        /// The stub ignores map, cloning and deferTranslation and leaves the IdMapping empty.
        /// AutoCAD records each source-to-clone id pair in that mapping.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId ownerId, IdMapping map, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            var owner = (BlockTableRecord)ownerId.Target;
            foreach (ObjectId id in ids.Items) owner.Append(((Entity)id.Target).CloneInto(owner.OwnerDatabase, new Vector3d(0, 0, 0)));
        }

        /// <summary>
        /// Copies a block definition into this database; one of the same name already here is kept
        /// and used instead.
        /// </summary>
        internal ObjectId ImportDefinition(BlockTableRecord source)
        {
            if (Table.Has(source.Name)) return Table[source.Name];
            var copy = new BlockTableRecord { Name = source.Name, Origin = source.Origin };
            ObjectId id = Table.AddRecord(copy);
            foreach (ObjectId entityId in source) copy.Append(((Entity)entityId.Target).CloneInto(this, new Vector3d(0, 0, 0)));
            return id;
        }

        /// <summary>
        /// Text lines: a header, the units, then each block record with its entities.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            var lines = new List<string> { FileHeader + " " + version, "INSUNITS " + Insunits };
            foreach (ObjectId recordId in Table)
            {
                var record = (BlockTableRecord)recordId.Target;
                lines.Add("BLOCK " + Entity.Format(record.Origin) + " " + record.Name);
                foreach (ObjectId id in record) lines.Add(((Entity)id.Target).ToFileLine());
            }
            File.WriteAllLines(fileName, lines);
        }

        /// <summary>
        /// The stub ignores mode, allowCPConversion and password. It adds the file's records to
        /// whatever this database already holds, whereas AutoCAD replaces the database's contents
        /// with the drawing read.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            // The whole file is read at once, so nothing keeps it open afterwards.
            string[] lines = File.ReadAllLines(fileName);
            if (lines.Length < 2 || !lines[0].StartsWith(FileHeader + " ", StringComparison.Ordinal) || !lines[1].StartsWith("INSUNITS ", StringComparison.Ordinal))
                throw new InvalidDataException("eBadDwgHeader: " + fileName);
            Insunits = (UnitsValue)Enum.Parse(typeof(UnitsValue), lines[1].Substring(9));
            // Definitions are made first, so an insert may name a block written after it.
            foreach (string line in lines.Where(l => l.StartsWith("BLOCK ", StringComparison.Ordinal)))
            {
                string[] f = line.Split(new[] { ' ' }, 5);
                if (!Table.Has(f[4])) Table.AddRecord(new BlockTableRecord { Name = f[4], Origin = Entity.ParsePoint(f, 1) });
            }
            BlockTableRecord current = null;
            foreach (string line in lines.Skip(2))
            {
                string[] f = line.Split(new[] { ' ' }, 6);
                if (f[0] == "BLOCK") current = (BlockTableRecord)Table[line.Split(new[] { ' ' }, 5)[4]].Target;
                else if (f[0] == "LINE") current.Append(new Line(Entity.ParsePoint(f, 1), Entity.ParsePoint(line.Split(' '), 4)));
                else if (f[0] == "INSERT") current.Append(new BlockReference(Entity.ParsePoint(f, 1), Table[f[5]]) { ScaleFactors = new Scale3d(double.Parse(f[4], CultureInfo.InvariantCulture)) });
                else throw new InvalidDataException("eBadDwgRecord: " + line);
            }
        }

        /// <summary>
        /// ReadDwgFile has already read the file completely, so there is no open input to close.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        public void Dispose() { Objects.Clear(); }
    }

    public sealed class TransactionManager
    {
        private readonly Database _database;
        internal TransactionManager(Database database) { _database = database; }

        public Transaction StartTransaction()
        {
            var transaction = new Transaction(_database);
            _database.OpenTransactions.Add(transaction);
            return transaction;
        }
    }

    public sealed class Transaction : IDisposable
    {
        private readonly Database _database;
        internal readonly List<Action> Undo = new List<Action>();
        private bool _ended;

        internal Transaction(Database database) { _database = database; }

        public DBObject GetObject(ObjectId id, OpenMode mode) { return GetObject(id, mode, false); }

        /// <summary>
        /// openErased is ignored here, so an erased id always throws. In AutoCAD, passing true
        /// opens the erased object instead.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            DBObject obj = id.Target;
            obj.WriteEnabled = mode == OpenMode.ForWrite;
            return obj;
        }

        /// <summary>
        /// The stub only checks that the object already belongs to this database and ignores add.
        /// In AutoCAD this call hands the new object to the transaction; here that already happened
        /// when Register recorded its undo.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.OwnerDatabase != _database) throw new InvalidOperationException("eNotInDatabase");
        }

        public void Commit() { End(true); }

        /// <summary>
        /// Ending without Commit takes back every change made under this transaction.
        /// </summary>
        public void Dispose() { End(false); }

        private void End(bool commit)
        {
            if (_ended) return;
            _ended = true;
            int index = _database.OpenTransactions.IndexOf(this);
            _database.OpenTransactions.Remove(this);
            // A committed inner transaction hands its changes to the outer one, which may still abort.
            if (commit) { if (index > 0) _database.OpenTransactions[index - 1].Undo.AddRange(Undo); }
            else for (int i = Undo.Count - 1; i >= 0; i--) Undo[i]();
            Undo.Clear();
        }
    }

    public sealed class BlockTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly Dictionary<string, ObjectId> _records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public ObjectId this[string name]
        {
            get
            {
                ObjectId id;
                if (name == null || !_records.TryGetValue(name, out id)) throw new ArgumentException("eKeyNotFound: " + name);
                return id;
            }
        }

        public bool Has(string name) { return name != null && _records.ContainsKey(name); }

        public ObjectId Add(BlockTableRecord record)
        {
            CheckWrite();
            return AddRecord(record);
        }

        internal ObjectId AddRecord(BlockTableRecord record)
        {
            string name = record.Name;
            if (string.IsNullOrEmpty(name) || Has(name)) throw new ArgumentException("eDuplicateRecordName: " + name);
            ObjectId id = OwnerDatabase.Register(record);
            _records[name] = id;
            OwnerDatabase.Changed(() => _records.Remove(name));
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() { return _records.Values.OrderBy(id => id.Handle).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public string Name { get; set; }
        public Point3d Origin { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            CheckWrite();
            return Append(entity);
        }

        internal ObjectId Append(Entity entity)
        {
            if (OwnerDatabase == null) throw new InvalidOperationException("eNoDatabase");
            ObjectId id = OwnerDatabase.Register(entity);
            _entities.Add(id);
            OwnerDatabase.Changed(() => _entities.Remove(id));
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() { return _entities.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract class Entity : DBObject
    {
        public Extents3d GeometricExtents { get { return ExtentsIn(Matrix3d.Identity); } }

        internal abstract Extents3d ExtentsIn(Matrix3d transform);

        internal abstract Entity CloneInto(Database target, Vector3d offset);

        internal abstract string ToFileLine();

        internal static string Format(Point3d p) { return Number(p.X) + " " + Number(p.Y) + " " + Number(p.Z); }

        internal static string Number(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }

        internal static Point3d ParsePoint(string[] fields, int start)
        {
            return new Point3d(double.Parse(fields[start], CultureInfo.InvariantCulture), double.Parse(fields[start + 1], CultureInfo.InvariantCulture), double.Parse(fields[start + 2], CultureInfo.InvariantCulture));
        }
    }

    public sealed class Line : Entity
    {
        public Line(Point3d startPoint, Point3d endPoint) { StartPoint = startPoint; EndPoint = endPoint; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }

        internal override Extents3d ExtentsIn(Matrix3d transform) { return Extents3d.Of(new[] { transform.Apply(StartPoint), transform.Apply(EndPoint) }); }

        internal override Entity CloneInto(Database target, Vector3d offset) { return new Line(StartPoint + offset, EndPoint + offset); }

        internal override string ToFileLine() { return "LINE " + Format(StartPoint) + " " + Format(EndPoint); }
    }

    public sealed class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            ScaleFactors = new Scale3d(1);
        }

        public Point3d Position { get; }
        public ObjectId BlockTableRecord { get; }
        public Scale3d ScaleFactors { get; set; }
        public string Name { get { return Definition.Name; } }
        private DatabaseServices.BlockTableRecord Definition { get { return (DatabaseServices.BlockTableRecord)BlockTableRecord.Target; } }

        /// <summary>
        /// The definition's entities, moved from its origin, scaled, then placed at Position.
        /// </summary>
        internal override Extents3d ExtentsIn(Matrix3d transform)
        {
            DatabaseServices.BlockTableRecord definition = Definition;
            Matrix3d inner = transform * Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Scaling(ScaleFactors) * Matrix3d.Displacement(Point3d.Origin - definition.Origin);
            var points = new List<Point3d>();
            foreach (ObjectId id in definition)
            {
                Extents3d box = ((Entity)id.Target).ExtentsIn(inner);
                points.Add(box.MinPoint);
                points.Add(box.MaxPoint);
            }
            if (points.Count == 0) throw new InvalidOperationException("eNullExtents");
            return Extents3d.Of(points);
        }

        internal override Entity CloneInto(Database target, Vector3d offset)
        {
            return new BlockReference(Position + offset, target.ImportDefinition(Definition)) { ScaleFactors = ScaleFactors };
        }

        internal override string ToFileLine() { return "INSERT " + Format(Position) + " " + Number(ScaleFactors.X) + " " + Name; }
    }

    public sealed class ViewTableRecord : IDisposable
    {
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; }
        public double ViewTwist { get; set; }

        internal ViewTableRecord Copy() { return (ViewTableRecord)MemberwiseClone(); }

        /// <summary>
        /// A view copy holds nothing to release.
        /// </summary>
        public void Dispose() { }
    }
}

// Stand-in for GH_IO, the archive library of Grasshopper (not rebuilt): typed items in named chunks, and
// archives that really write and read them as XML, in files and in memory.
using System.Drawing;
using System.Globalization;
using System.Xml.Linq;
using GH_IO.Serialization;
using GH_IO.Types;

namespace GH_IO
{
    /// <summary>Anything that writes itself into a chunk and reads itself back.</summary>
    public interface GH_ISerializable
    {
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }
}

namespace GH_IO.Types
{
    public enum GH_Types
    {
        unset, gh_bool, gh_byte, gh_int32, gh_int64, gh_single, gh_double, gh_decimal, gh_date, gh_guid, gh_string,
        gh_bytearray, gh_doublearray, gh_drawing_pointf, gh_drawing_rectanglef, gh_drawing_color, gh_drawing_bitmap,
        gh_point2d, gh_point3d,
    }

    public struct GH_Point2D
    {
        public double x, y;
        public GH_Point2D(double x, double y) { this.x = x; this.y = y; }
    }

    public struct GH_Point3D
    {
        public double x, y, z;
        public GH_Point3D(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    }
}

namespace GH_IO.Serialization
{
    /// <summary>One named (and optionally indexed) value of a chunk.</summary>
    public class GH_Item
    {
        internal object Value;
        public GH_Item(string name, int index, GH_Types type, object value) { Name = name; Index = index; Type = type; Value = value; }
        public string Name { get; }
        /// <summary>-1 when the item was set without an index.</summary>
        public int Index { get; }
        public GH_Types Type { get; }
        public bool HasIndex => Index >= 0;
        public bool _bool => (bool)Value;
        public byte _byte => (byte)Value;
        public int _int32 => (int)Value;
        public long _int64 => (long)Value;
        public float _single => (float)Value;
        public double _double => (double)Value;
        public decimal _decimal => (decimal)Value;
        public DateTime _date => (DateTime)Value;
        public Guid _guid => (Guid)Value;
        public string _string => (string)Value;
        public byte[] _bytearray => (byte[])Value;
        public double[] _doublearray => (double[])Value;
        public PointF _drawing_pointf => (PointF)Value;
        public RectangleF _drawing_rectanglef => (RectangleF)Value;
        public Color _drawing_color => (Color)Value;
        public Bitmap _drawing_bitmap => (Bitmap)Value;
        public GH_Point2D _point2d => (GH_Point2D)Value;
        public GH_Point3D _point3d => (GH_Point3D)Value;

        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        internal string Text() => Type switch
        {
            GH_Types.gh_bool => _bool ? "true" : "false",
            GH_Types.gh_single => _single.ToString("R", C),
            GH_Types.gh_double => _double.ToString("R", C),
            GH_Types.gh_date => _date.ToString("o", C),
            GH_Types.gh_bytearray => Convert.ToBase64String(_bytearray),
            GH_Types.gh_doublearray => string.Join(";", _doublearray.Select(d => d.ToString("R", C))),
            GH_Types.gh_drawing_pointf => _drawing_pointf.X.ToString("R", C) + ";" + _drawing_pointf.Y.ToString("R", C),
            GH_Types.gh_drawing_rectanglef => string.Join(";", new[] { _drawing_rectanglef.X, _drawing_rectanglef.Y, _drawing_rectanglef.Width, _drawing_rectanglef.Height }.Select(f => f.ToString("R", C))),
            GH_Types.gh_drawing_color => $"{_drawing_color.A};{_drawing_color.R};{_drawing_color.G};{_drawing_color.B}",
            GH_Types.gh_drawing_bitmap => BitmapText(_drawing_bitmap),
            GH_Types.gh_point2d => _point2d.x.ToString("R", C) + ";" + _point2d.y.ToString("R", C),
            GH_Types.gh_point3d => _point3d.x.ToString("R", C) + ";" + _point3d.y.ToString("R", C) + ";" + _point3d.z.ToString("R", C),
            _ => Convert.ToString(Value, C) ?? "",
        };

        static string BitmapText(Bitmap b)
        {
            using var ms = new MemoryStream();
            b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return Convert.ToBase64String(ms.ToArray());
        }

        internal static object Parse(GH_Types t, string s)
        {
            double[] D() => s.Split(';').Select(x => double.Parse(x, C)).ToArray();
            return t switch
            {
                GH_Types.gh_bool => s == "true",
                GH_Types.gh_byte => byte.Parse(s, C),
                GH_Types.gh_int32 => int.Parse(s, C),
                GH_Types.gh_int64 => long.Parse(s, C),
                GH_Types.gh_single => float.Parse(s, C),
                GH_Types.gh_double => double.Parse(s, C),
                GH_Types.gh_decimal => decimal.Parse(s, C),
                GH_Types.gh_date => DateTime.Parse(s, C, DateTimeStyles.RoundtripKind),
                GH_Types.gh_guid => Guid.Parse(s),
                GH_Types.gh_bytearray => Convert.FromBase64String(s),
                GH_Types.gh_doublearray => s.Length == 0 ? new double[0] : D(),
                GH_Types.gh_drawing_pointf => new PointF((float)D()[0], (float)D()[1]),
                GH_Types.gh_drawing_rectanglef => new RectangleF((float)D()[0], (float)D()[1], (float)D()[2], (float)D()[3]),
                GH_Types.gh_drawing_color => Color.FromArgb((int)D()[0], (int)D()[1], (int)D()[2], (int)D()[3]),
                GH_Types.gh_drawing_bitmap => new Bitmap(new MemoryStream(Convert.FromBase64String(s))),
                GH_Types.gh_point2d => new GH_Point2D(D()[0], D()[1]),
                GH_Types.gh_point3d => new GH_Point3D(D()[0], D()[1], D()[2]),
                _ => s,
            };
        }
    }

    /// <summary>What every chunk has: its name, index, items and child chunks.</summary>
    public interface GH_IChunkBase
    {
        string Name { get; }
        int Index { get; }
        List<GH_Item> Items { get; }
        List<GH_IChunk> Chunks { get; }
        int ItemCount { get; }
        int ChunkCount { get; }
    }

    public interface GH_IChunk : GH_IWriter, GH_IReader { }

    public interface GH_IWriter : GH_IChunkBase
    {
        void SetBoolean(string name, bool v); void SetBoolean(string name, int index, bool v);
        void SetByte(string name, byte v);
        void SetInt32(string name, int v); void SetInt32(string name, int index, int v);
        void SetInt64(string name, long v); void SetInt64(string name, int index, long v);
        void SetSingle(string name, float v); void SetSingle(string name, int index, float v);
        void SetDouble(string name, double v); void SetDouble(string name, int index, double v);
        void SetDecimal(string name, decimal v); void SetDecimal(string name, int index, decimal v);
        void SetDate(string name, DateTime v);
        void SetGuid(string name, Guid v); void SetGuid(string name, int index, Guid v);
        void SetString(string name, string v); void SetString(string name, int index, string v);
        void SetByteArray(string name, byte[] v);
        void SetDoubleArray(string name, double[] v);
        void SetDrawingPointF(string name, PointF v);
        void SetDrawingRectangleF(string name, RectangleF v);
        void SetDrawingColor(string name, Color v); void SetDrawingColor(string name, int index, Color v);
        void SetDrawingBitmap(string name, Bitmap v);
        void SetPoint2D(string name, GH_Point2D v); void SetPoint2D(string name, int index, GH_Point2D v);
        void SetPoint3D(string name, GH_Point3D v);
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
    }

    public interface GH_IReader : GH_IChunkBase
    {
        bool ItemExists(string name); bool ItemExists(string name, int index);
        bool ChunkExists(string name); bool ChunkExists(string name, int index);
        GH_Item FindItem(string name); GH_Item FindItem(string name, int index);
        GH_IReader FindChunk(string name); GH_IReader FindChunk(string name, int index);
        bool GetBoolean(string name); bool GetBoolean(string name, int index);
        byte GetByte(string name);
        int GetInt32(string name); int GetInt32(string name, int index);
        long GetInt64(string name); long GetInt64(string name, int index);
        float GetSingle(string name); float GetSingle(string name, int index);
        double GetDouble(string name); double GetDouble(string name, int index);
        decimal GetDecimal(string name); decimal GetDecimal(string name, int index);
        DateTime GetDate(string name);
        Guid GetGuid(string name); Guid GetGuid(string name, int index);
        string GetString(string name); string GetString(string name, int index);
        byte[] GetByteArray(string name);
        double[] GetDoubleArray(string name);
        PointF GetDrawingPointF(string name);
        RectangleF GetDrawingRectangleF(string name);
        Color GetDrawingColor(string name); Color GetDrawingColor(string name, int index);
        Bitmap GetDrawingBitmap(string name);
        GH_Point2D GetPoint2D(string name); GH_Point2D GetPoint2D(string name, int index);
        GH_Point3D GetPoint3D(string name);
        bool TryGetBoolean(string name, ref bool v);
        bool TryGetInt32(string name, ref int v);
        bool TryGetDouble(string name, ref double v);
        bool TryGetDecimal(string name, ref decimal v);
        bool TryGetString(string name, ref string v);
        bool TryGetGuid(string name, ref Guid v);
    }

    /// <summary>A named chunk of items and child chunks; a writer and a reader at once.</summary>
    public class GH_Chunk : GH_IChunk
    {
        readonly List<GH_Item> m_items = new();
        readonly List<GH_Chunk> m_chunks = new();
        public GH_Chunk(string name, int index = -1) { Name = name; Index = index; }
        public string Name { get; }
        public int Index { get; }
        public List<GH_Item> Items => m_items;
        public List<GH_IChunk> Chunks => m_chunks.Cast<GH_IChunk>().ToList();
        public int ItemCount => m_items.Count;
        public int ChunkCount => m_chunks.Count;

        void Set(string name, int index, GH_Types t, object v)
        {
            m_items.RemoveAll(i => i.Name == name && i.Index == index);
            m_items.Add(new GH_Item(name, index, t, v));
        }
        public void RemoveItem(string name) => m_items.RemoveAll(i => i.Name == name && i.Index < 0);
        public void RemoveItem(string name, int index) => m_items.RemoveAll(i => i.Name == name && i.Index == index);
        public void RemoveChunk(string name) => m_chunks.RemoveAll(c => c.Name == name);
        /// <summary>Adds every item and child chunk of the other chunk to this one.</summary>
        public void CopyFrom(GH_Chunk other)
        {
            foreach (var it in other.m_items) Set(it.Name, it.Index, it.Type, it.Value);
            m_chunks.AddRange(other.m_chunks);
        }

        public void SetBoolean(string name, bool v) => Set(name, -1, GH_Types.gh_bool, v);
        public void SetBoolean(string name, int index, bool v) => Set(name, index, GH_Types.gh_bool, v);
        public void SetByte(string name, byte v) => Set(name, -1, GH_Types.gh_byte, v);
        public void SetInt32(string name, int v) => Set(name, -1, GH_Types.gh_int32, v);
        public void SetInt32(string name, int index, int v) => Set(name, index, GH_Types.gh_int32, v);
        public void SetInt64(string name, long v) => Set(name, -1, GH_Types.gh_int64, v);
        public void SetInt64(string name, int index, long v) => Set(name, index, GH_Types.gh_int64, v);
        public void SetSingle(string name, float v) => Set(name, -1, GH_Types.gh_single, v);
        public void SetSingle(string name, int index, float v) => Set(name, index, GH_Types.gh_single, v);
        public void SetDouble(string name, double v) => Set(name, -1, GH_Types.gh_double, v);
        public void SetDouble(string name, int index, double v) => Set(name, index, GH_Types.gh_double, v);
        public void SetDecimal(string name, decimal v) => Set(name, -1, GH_Types.gh_decimal, v);
        public void SetDecimal(string name, int index, decimal v) => Set(name, index, GH_Types.gh_decimal, v);
        public void SetDate(string name, DateTime v) => Set(name, -1, GH_Types.gh_date, v);
        public void SetGuid(string name, Guid v) => Set(name, -1, GH_Types.gh_guid, v);
        public void SetGuid(string name, int index, Guid v) => Set(name, index, GH_Types.gh_guid, v);
        public void SetString(string name, string v) => Set(name, -1, GH_Types.gh_string, v);
        public void SetString(string name, int index, string v) => Set(name, index, GH_Types.gh_string, v);
        public void SetByteArray(string name, byte[] v) => Set(name, -1, GH_Types.gh_bytearray, v);
        public void SetDoubleArray(string name, double[] v) => Set(name, -1, GH_Types.gh_doublearray, v);
        public void SetDrawingPointF(string name, PointF v) => Set(name, -1, GH_Types.gh_drawing_pointf, v);
        public void SetDrawingRectangleF(string name, RectangleF v) => Set(name, -1, GH_Types.gh_drawing_rectanglef, v);
        public void SetDrawingColor(string name, Color v) => Set(name, -1, GH_Types.gh_drawing_color, v);
        public void SetDrawingColor(string name, int index, Color v) => Set(name, index, GH_Types.gh_drawing_color, v);
        public void SetDrawingBitmap(string name, Bitmap v) => Set(name, -1, GH_Types.gh_drawing_bitmap, v);
        public void SetPoint2D(string name, GH_Point2D v) => Set(name, -1, GH_Types.gh_point2d, v);
        public void SetPoint2D(string name, int index, GH_Point2D v) => Set(name, index, GH_Types.gh_point2d, v);
        public void SetPoint3D(string name, GH_Point3D v) => Set(name, -1, GH_Types.gh_point3d, v);
        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
        public GH_IWriter CreateChunk(string name, int index)
        {
            var c = new GH_Chunk(name, index);
            m_chunks.Add(c);
            return c;
        }

        public GH_Item FindItem(string name) => m_items.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && i.Index < 0)
                                              ?? m_items.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && i.Index == 0);
        public GH_Item FindItem(string name, int index) => m_items.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && i.Index == index);
        public bool ItemExists(string name) => FindItem(name) != null;
        public bool ItemExists(string name, int index) => FindItem(name, index) != null;
        public GH_Chunk FindChunk(string name) => m_chunks.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && c.Index <= 0);
        public GH_Chunk FindChunk(string name, int index) => m_chunks.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && c.Index == index);
        GH_IReader GH_IReader.FindChunk(string name) => FindChunk(name);
        GH_IReader GH_IReader.FindChunk(string name, int index) => FindChunk(name, index);
        public bool ChunkExists(string name) => FindChunk(name) != null;
        public bool ChunkExists(string name, int index) => FindChunk(name, index) != null;

        T Get<T>(GH_Item it, string name) => it == null ? throw new KeyNotFoundException("item '" + name + "' not found in chunk " + Name) : (T)it.Value;
        public bool GetBoolean(string name) => Get<bool>(FindItem(name), name);
        public bool GetBoolean(string name, int index) => Get<bool>(FindItem(name, index), name);
        public byte GetByte(string name) => Get<byte>(FindItem(name), name);
        public int GetInt32(string name) => Get<int>(FindItem(name), name);
        public int GetInt32(string name, int index) => Get<int>(FindItem(name, index), name);
        public long GetInt64(string name) => Get<long>(FindItem(name), name);
        public long GetInt64(string name, int index) => Get<long>(FindItem(name, index), name);
        public float GetSingle(string name) => Get<float>(FindItem(name), name);
        public float GetSingle(string name, int index) => Get<float>(FindItem(name, index), name);
        public double GetDouble(string name) => Get<double>(FindItem(name), name);
        public double GetDouble(string name, int index) => Get<double>(FindItem(name, index), name);
        public decimal GetDecimal(string name) => Get<decimal>(FindItem(name), name);
        public decimal GetDecimal(string name, int index) => Get<decimal>(FindItem(name, index), name);
        public DateTime GetDate(string name) => Get<DateTime>(FindItem(name), name);
        public Guid GetGuid(string name) => Get<Guid>(FindItem(name), name);
        public Guid GetGuid(string name, int index) => Get<Guid>(FindItem(name, index), name);
        public string GetString(string name) => Get<string>(FindItem(name), name);
        public string GetString(string name, int index) => Get<string>(FindItem(name, index), name);
        public byte[] GetByteArray(string name) => Get<byte[]>(FindItem(name), name);
        public double[] GetDoubleArray(string name) => Get<double[]>(FindItem(name), name);
        public PointF GetDrawingPointF(string name) => Get<PointF>(FindItem(name), name);
        public RectangleF GetDrawingRectangleF(string name) => Get<RectangleF>(FindItem(name), name);
        public Color GetDrawingColor(string name) => Get<Color>(FindItem(name), name);
        public Color GetDrawingColor(string name, int index) => Get<Color>(FindItem(name, index), name);
        public Bitmap GetDrawingBitmap(string name) => Get<Bitmap>(FindItem(name), name);
        public GH_Point2D GetPoint2D(string name) => Get<GH_Point2D>(FindItem(name), name);
        public GH_Point2D GetPoint2D(string name, int index) => Get<GH_Point2D>(FindItem(name, index), name);
        public GH_Point3D GetPoint3D(string name) => Get<GH_Point3D>(FindItem(name), name);
        bool TryGet<T>(string name, ref T v) { var it = FindItem(name); if (it?.Value is T t) { v = t; return true; } return false; }
        public bool TryGetBoolean(string name, ref bool v) => TryGet(name, ref v);
        public bool TryGetInt32(string name, ref int v) => TryGet(name, ref v);
        public bool TryGetDouble(string name, ref double v) => TryGet(name, ref v);
        public bool TryGetDecimal(string name, ref decimal v) => TryGet(name, ref v);
        public bool TryGetString(string name, ref string v) => TryGet(name, ref v);
        public bool TryGetGuid(string name, ref Guid v) => TryGet(name, ref v);

        /// <summary>
        /// Items are written as item elements directly under their chunk element, each with name,
        /// type and optional index attributes and the text from GH_Item.Text, and child chunks
        /// follow directly. GH_IO's own XML archives instead wrap items and chunks in items and
        /// chunks elements that carry counts, so its text and this text do not read as each other.
        /// </summary>
        internal XElement ToXml()
        {
            var e = new XElement("chunk", new XAttribute("name", Name));
            if (Index >= 0) e.Add(new XAttribute("index", Index));
            foreach (var it in m_items)
            {
                var x = new XElement("item", new XAttribute("name", it.Name), new XAttribute("type", it.Type.ToString()), it.Text());
                if (it.Index >= 0) x.Add(new XAttribute("index", it.Index));
                e.Add(x);
            }
            foreach (var c in m_chunks) e.Add(c.ToXml());
            return e;
        }

        internal static GH_Chunk FromXml(XElement e)
        {
            int Idx(XElement x) => x.Attribute("index") is { } a ? int.Parse(a.Value, CultureInfo.InvariantCulture) : -1;
            var c = new GH_Chunk((string)e.Attribute("name"), Idx(e));
            foreach (var x in e.Elements("item"))
            {
                var t = (GH_Types)Enum.Parse(typeof(GH_Types), (string)x.Attribute("type"));
                c.m_items.Add(new GH_Item((string)x.Attribute("name"), Idx(x), t, GH_Item.Parse(t, x.Value)));
            }
            foreach (var x in e.Elements("chunk")) c.m_chunks.Add(FromXml(x));
            return c;
        }
    }

    /// <summary>An archive: one root chunk, written and read as XML (files, strings and bytes).</summary>
    public class GH_Archive
    {
        GH_Chunk m_root;
        public GH_Chunk GetRootNode => m_root;
        public void CreateNewRoot(bool writable) => m_root = new GH_Chunk("Root");

        public bool AppendObject(GH_ISerializable obj, string name)
        {
            m_root ??= new GH_Chunk("Root");
            return obj.Write(m_root.CreateChunk(name));
        }

        public bool ExtractObject(GH_ISerializable obj, string name)
        {
            var c = m_root?.FindChunk(name);
            return c != null && obj.Read(c);
        }

        public string Serialize_Xml()
        {
            m_root ??= new GH_Chunk("Root");
            return new XDocument(new XElement("Archive", new XAttribute("name", "Root"), m_root.ToXml())).ToString();
        }

        public bool Deserialize_Xml(string xml)
        {
            try
            {
                // Only text from Serialize_Xml has a chunk element directly under the root
                // element. An XML archive written by GH_IO keeps its chunks inside a chunks
                // wrapper, so here it finds no root chunk and gives false.
                var root = XDocument.Parse(xml).Root?.Element("chunk");
                if (root == null) return false;
                m_root = GH_Chunk.FromXml(root);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Unlike GH_IO, whose binary archive is its own byte format rather than text, these bytes
        /// are just the UTF-8 XML from Serialize_Xml. A binary archive from GH_IO therefore fails
        /// the XML parse inside Deserialize_Xml, and the caught failure comes back as false.
        /// </summary>
        public byte[] Serialize_Binary() => System.Text.Encoding.UTF8.GetBytes(Serialize_Xml());
        public bool Deserialize_Binary(byte[] bytes) => bytes != null && Deserialize_Xml(System.Text.Encoding.UTF8.GetString(bytes));

        /// <summary>
        /// This always writes the XML text, whatever the path's extension, whereas GH_IO writes its
        /// binary format unless the file is a .ghx.
        /// </summary>
        public bool WriteToFile(string path, bool overwrite, bool createBackup)
        {
            try
            {
                if (File.Exists(path))
                {
                    if (!overwrite) return false;
                    if (createBackup) File.Copy(path, path + ".bak", true);
                }
                File.WriteAllText(path, Serialize_Xml());
                return true;
            }
            catch { return false; }
        }

        public bool ReadFromFile(string path)
        {
            try { return File.Exists(path) && Deserialize_Xml(File.ReadAllText(path)); }
            catch { return false; }
        }
    }
}

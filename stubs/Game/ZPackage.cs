// Stand-in for the game: ZPackage, a byte buffer the game writes and reads values with.
using System.IO;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() { stream = new MemoryStream(); writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }

    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public int GetPos() => (int)stream.Position;
    public int Size() { writer.Flush(); return (int)stream.Length; }

    public void Write(int data) => writer.Write(data);
    public void Write(ushort data) => writer.Write(data);
    public void Write(long data) => writer.Write(data);
    public void Write(float data) => writer.Write(data);
    public void Write(bool data) => writer.Write(data);
    public void Write(byte data) => writer.Write(data);
    public void Write(string data) => writer.Write(data ?? "");
    public void Write(Vector2i data) { writer.Write(data.x); writer.Write(data.y); }

    public int ReadInt() => reader.ReadInt32();
    public ushort ReadUShort() => reader.ReadUInt16();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public byte ReadByte() => reader.ReadByte();
    public string ReadString() => reader.ReadString();
    public Vector2i ReadVector2i() => new Vector2i(reader.ReadInt32(), reader.ReadInt32());
}

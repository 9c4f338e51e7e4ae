/*
 * Converts objects to and from a flat byte layout. Primitives become their BitConverter bytes,
 * arrays become their elements in order, and reference types become their public instance fields
 * in GetFields order, recursively. Deserialize reads the same shapes back from a stream, so a type
 * round-trips only when both sides see the same field order and sizes. The EndianMode passed to
 * the constructor decides whether 32-bit and 64-bit values have their 16-bit halves swapped on the
 * way in and out.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

namespace SudarHost
{
  public class Serializer 
  {
    public Serializer(EndianMode endianMode)
    {
      this.endianMode = endianMode;
    }

    private EndianMode endianMode;

    /// <summary>
    /// In any mode other than timeLittleEndian, swaps the two 16-bit halves of each 4-byte group in
    /// place, so 01 02 03 04 becomes 03 04 01 02. An 8-byte value is handled as two such groups,
    /// and any bytes after the last full group are left unchanged. The swap undoes itself, so the
    /// same call serves both writing and reading, and it returns the same buffer it was given.
    /// </summary>
    private byte[] correctEndian(byte[] buf)
    {
      if (this.endianMode == EndianMode.timeLittleEndian)
      {
        return buf;
      }
      else
      {
        for (var i = 0; i + 3 < buf.Length; i += 4)
        {
          var tmp0 = buf[i + 0];
          var tmp1 = buf[i + 1];
          buf[i + 0] = buf[i + 2];
          buf[i + 1] = buf[i + 3];
          buf[i + 2] = tmp0;
          buf[i + 3] = tmp1;
        }
        return buf;
      }
    }

    /// <summary>
    /// Reads exactly count bytes one at a time and throws EndOfStreamException if the stream ends
    /// first, so a short stream never produces a partly filled value.
    /// </summary>
    private byte[] streamToArray(Stream buf, int count)
    {
      var tmp = new byte[count];
      for (var i = 0; i < count; i++)
      {
        int next = buf.ReadByte();
        if (next == -1) throw new EndOfStreamException();
        tmp[i] = (byte)next;
      }
      return tmp;
    }

    public byte[] Serialize(object val)
    {
      var ret = new MemoryStream();
      Type T = val.GetType();
      if (T.IsArray) {
        var valAsArray = val as Array;
        var e = valAsArray.GetEnumerator();
        while (e.MoveNext())
        {
          var buf = Serialize(e.Current);
          ret.Write(buf, 0, buf.Length);
        }
      }
      else if (!T.IsValueType)
      {
        // Field order comes from GetFields, so the byte layout depends on that order matching on
        // both sides. Only instance fields are written: static fields belong to no object.
        var fieldInfos = T.GetFields(BindingFlags.Public | BindingFlags.Instance);
        foreach (var fieldInfo in fieldInfos)
        {
          if (fieldInfo.IsNotSerialized == false)
          {
            var data = Serialize(fieldInfo.GetValue(val));
            ret.Write(data, 0, data.Length);
          }
        }
      }
      else if (T == typeof(byte)) { ret.WriteByte((byte)val); }
      else if (T == typeof(bool)) { ret.WriteByte(Convert.ToByte((bool)val)); }
      else if (T == typeof(UInt16))
      {
        var buf = BitConverter.GetBytes((UInt16)val);
        ret.Write(buf, 0, buf.Length);
      }
      else if (T == typeof(Int16))
      {
        var buf = BitConverter.GetBytes((Int16)val);
        ret.Write(buf, 0, buf.Length);
      }
      else if (T == typeof(UInt32))
      {
        var buf = BitConverter.GetBytes((UInt32)val);
        correctEndian(buf);
        ret.Write(buf, 0, buf.Length);
      }
      else if (T == typeof(Int32))
      {
        var buf = BitConverter.GetBytes((Int32)val);
        correctEndian(buf);
        ret.Write(buf, 0, buf.Length);
      }
      else if (T == typeof(UInt64))
      {
        var buf = BitConverter.GetBytes((UInt64)val);
        correctEndian(buf);
        ret.Write(buf, 0, buf.Length);
      }
      else if (T == typeof(Int64))
      {
        var buf = BitConverter.GetBytes((Int64)val);
        correctEndian(buf);
        ret.Write(buf, 0, buf.Length);
      }
      // Value types with no branch above, such as float or an enum, add no bytes.
      return ret.ToArray();
    }

    public object Deserialize(Type T, Stream buf)
    {
      object value;
      if (T.IsArray)
      {
        // An array is read as values of its element type, and the count comes from what is left
        // of the stream. For example, 10 bytes left give 5 Int16 elements.
        var elementType = T.GetElementType();
        // The element size comes from serializing a default-constructed element, for example 4 for
        // Int32. The stream must support Length and Position.
        var count = (buf.Length - buf.Position) / Serialize(Activator.CreateInstance(elementType)).Length;
        var array = Array.CreateInstance(elementType, count);
        for (var i = 0; i < array.Length; i++)
        {
          array.SetValue(Deserialize(elementType, buf), i);
        }
        return array;
      }
      else
      {
        // For reference types this needs a public parameterless constructor, and its fields are
        // filled in GetFields order. For value types this default is replaced below, and a value
        // type with no matching branch throws instead of being skipped as it is in Serialize.
        value = Activator.CreateInstance(T);
        if (!T.IsValueType)
        {
          var fieldInfos = T.GetFields(BindingFlags.Public | BindingFlags.Instance);
          foreach (var fieldInfo in fieldInfos)
          {
            // Fields are read from the stream one after another, so they must appear in the order
            // Serialize wrote them.
            fieldInfo.SetValue(value, Deserialize(fieldInfo.FieldType, buf));
          }
          return value;
        }

        else if (T == typeof(byte)) { value = streamToArray(buf, 1)[0]; }
        else if (T == typeof(bool)) { value = Convert.ToBoolean(streamToArray(buf, 1)[0]); }
        else if (T == typeof(Int16)) { value = BitConverter.ToInt16(streamToArray(buf, 2), 0); }
        else if (T == typeof(UInt16)) { value = BitConverter.ToUInt16(streamToArray(buf, 2), 0); }
        else if (T == typeof(Int32)) { value = BitConverter.ToInt32(correctEndian(streamToArray(buf, 4)), 0); }
        else if (T == typeof(UInt32)) { value = BitConverter.ToUInt32(correctEndian(streamToArray(buf, 4)), 0); }
        else if (T == typeof(UInt64)) { value = BitConverter.ToUInt64(correctEndian(streamToArray(buf, 8)), 0); }
        else if (T == typeof(Int64)) { value = BitConverter.ToInt64(correctEndian(streamToArray(buf, 8)), 0); }
        else throw new Exception("Invalid Type For Deserialization: " + T.Name);

        return value;
      }
    }
  }
}

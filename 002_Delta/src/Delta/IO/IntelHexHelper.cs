using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Delta.IO
{
  /// <summary>
  /// Helpers for the ASCII-hex text of the image nodes: bytes as hex pairs between STX and ETX,
  /// with "$Annnn," address records.
  /// </summary>
  public static class IntelHexHelper
  {
    /// <summary>
    /// The hex digits of the text alone, without address records, control characters or spaces.
    /// </summary>
    public static string GetDataOnly(string text)
    {
      return Regex.Replace(Regex.Replace(text, @"\$A[0-9A-Fa-f]*,", ""), "[^0-9A-Fa-f]", "");
    }

    /// <summary>
    /// Finds the pattern in the data text and reads the 16-bit word at its start, low byte first.
    /// </summary>
    public static bool GetInt16FromTiBootText(string dataText, string pattern, ref Int16 value)
    {
      Match m = Regex.Match(dataText, pattern);
      if (!m.Success || m.Value.Length < 4)
      {
        return false;
      }
      value = (Int16)(Convert.ToByte(m.Value.Substring(0, 2), 16) | (Convert.ToByte(m.Value.Substring(2, 2), 16) << 8));
      return true;
    }

    public static byte[] ConvertDataZoneToByteArray(string text)
    {
      string data = GetDataOnly(text);
      byte[] bytes = new byte[data.Length / 2];
      for (int i = 0; i < bytes.Length; i++)
      {
        bytes[i] = Convert.ToByte(data.Substring(i * 2, 2), 16);
      }
      return bytes;
    }
  }

  public class TiBootBlock
  {
    public uint Address { get; set; }
    public ushort[] Data { get; set; }
  }

  /// <summary>
  /// A TI boot table: key 0x08AA, eight reserved words, the entry point, then blocks of size,
  /// address (high word first) and data, closed by a zero size. Words are low byte first.
  /// </summary>
  public class TiBootText
  {
    public const ushort KeyValue = 0x08AA;
    public const uint FlashStart = 0x00080000;
    public const uint FlashEnd = 0x000BFFFF;

    public ushort[] Reserved { get; private set; }
    public uint EntryPoint { get; private set; }
    public List<TiBootBlock> Blocks { get; private set; }

    /// <summary>
    /// Parses the table. A flash image must keep every block inside the flash.
    /// </summary>
    public void Parse(string text, bool isFlashImage)
    {
      byte[] bytes = IntelHexHelper.ConvertDataZoneToByteArray(text);
      ushort[] words = new ushort[bytes.Length / 2];
      for (int i = 0; i < words.Length; i++)
      {
        words[i] = (ushort)(bytes[i * 2] | (bytes[i * 2 + 1] << 8));
      }
      if (words.Length < 12 || words[0] != KeyValue)
      {
        throw new InvalidDataException("The img file holds no TI boot table.");
      }
      Reserved = new ushort[8];
      Array.Copy(words, 1, Reserved, 0, 8);
      EntryPoint = (uint)((words[9] << 16) | words[10]);
      Blocks = new List<TiBootBlock>();
      int at = 11;
      while (at < words.Length && words[at] != 0)
      {
        int size = words[at];
        TiBootBlock block = new TiBootBlock { Address = (uint)((words[at + 1] << 16) | words[at + 2]), Data = new ushort[size] };
        Array.Copy(words, at + 3, block.Data, 0, size);
        if (isFlashImage && (block.Address < FlashStart || block.Address + size - 1 > FlashEnd))
        {
          throw new InvalidDataException(string.Format("Block at 0x{0:X} is outside the flash.", block.Address));
        }
        Blocks.Add(block);
        at += 3 + size;
      }
    }
  }
}

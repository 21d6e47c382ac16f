/*
 * Parses address ranges written as "0xSTART - 0xEND" out of text and maps them onto a fixed table
 * of flash sector start addresses. Parse returns each range in a list. Through the static Index
 * and Length properties it also gives the span of sectors the ranges cover together: the lowest
 * start-sector index, and the count of sectors up to the highest end-sector index. Index and
 * Length are shared static state that each Parse call overwrites, so they belong to the most
 * recent call.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Delta.Solradex.Dfu
{
  public class StartEndSector
  {
    public uint StartAddress { get; set; } 
    public uint EndAddress { get; set; }
  }

  public class SectorParser
  {
    #region Fields and Properties
    /// <summary>
    /// Start addresses are in ascending order, and both index searches in Parse depend on that
    /// order.
    /// </summary>
    private static uint[] SectorMap = new uint[] {
      0x00080000, 0x00082000, 0x00084000, 0x00086000, 0x00088000, 
      0x00090000, 0x00098000, 0x000A0000, 0x000A8000, 0x000B0000, 
      0x000B8000, 0x000BA000, 0x000BC000, 0x000BE000 
    };

    public static ushort Index { get; private set; }

    public static ushort Length { get; private set; }
    #endregion


    #region Methods
    // Input hex text, parse start and end address
    public static void Parse(string text, out List<StartEndSector> startEndSectorList)
    {
      // minStartIndex starts at the table length, so any index that is found is smaller. The
      // parsed indices are not reset between ranges.
      ushort parsedStartIndex = 0, parsedEndIndex = 0, 
             minStartIndex = (ushort)SectorParser.SectorMap.Length,
             maxEndIndex = 0;

      startEndSectorList = new List<StartEndSector>();
      // The lookbehind and lookahead match only the word characters after "0x" that are followed
      // by a dash, which are the range starts. A match holding non-hex letters makes uint.Parse
      // throw FormatException.
      foreach (Match m in Regex.Matches(text, @"(?<=0x)\w+(?=\s*-)"))
      {
        if (m.Success)
        {
          StartEndSector ses = new StartEndSector();
          ses.StartAddress = uint.Parse(m.Value, NumberStyles.HexNumber);
          // Scans downward and stops at the first sector starting at or below the address, the
          // sector that holds it. Example: start 0x83000 gives index 1 (0x82000). With no hit,
          // the previous range's index stays.
          for (int i = (ushort)(SectorParser.SectorMap.Length - 1); i >= 0; i--)
          {
            if (SectorParser.SectorMap[i] <= ses.StartAddress)
            {
              parsedStartIndex = (ushort)i;
              break;
            }
          }

          minStartIndex = System.Math.Min(minStartIndex, parsedStartIndex);

          // The end is the first "0x" number after a dash, searched from the start match onward,
          // so "0x82000 - 0x83FFF" gives end 0x83FFF.
          ses.EndAddress = uint.Parse(Regex.Match(text.Substring(m.Index), @"(?<=-\s*0x)\w+").Value, NumberStyles.HexNumber);
          // This ascending scan keeps the last sector whose start is at or below the end address.
          // For example, end 0x83FFF gives index 1.
          for (int i = 0; i < SectorParser.SectorMap.Length; i++)
          {
            if (SectorParser.SectorMap[i] <= ses.EndAddress)
            {
              parsedEndIndex = (ushort)i;
            }
          }
          maxEndIndex = System.Math.Max(maxEndIndex, parsedEndIndex);

          startEndSectorList.Add(ses);
        }
      }

      SectorParser.Index = minStartIndex;
      // For example, ranges found in sectors 1 and 3 give Index 1 and Length 3 - 1 + 1 = 3.
      SectorParser.Length = (ushort)(maxEndIndex - minStartIndex + 1);
    }
    #endregion
  }
}

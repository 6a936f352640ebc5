/*
 * Loads a UTF-8 CSV text asset through an IFileLoader, turns it into a rectangular string grid,
 * and builds the asked-for table type by passing that grid to its constructor through reflection.
 * The parser reads each character once and tracks only whether it is inside quotes. Lines holding
 * a single empty field are dropped, and rows shorter than the widest row are padded with empty
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lib.Basic;
using UnityEngine;

namespace UniqueLib.Excel2
{
    /// <summary>
    /// Reads a UTF-8 CSV text asset (one header row, then data rows) into the cell grid a table
    /// takes. Quoted fields may hold commas, line breaks and "" for a quote.
    /// </summary>
    public static class ExcelTableLoader
    {
        public static T LoadFromPath<T>(IFileLoader fileLoader, string resourcesPath)
            where T : class, IExcelTable
        {
            TextAsset asset = fileLoader.Load<TextAsset>(resourcesPath);
            if (asset == null)
            {
                throw new FileNotFoundException($"Data table not found in Resources: {resourcesPath}");
            }

            // A string[,] is not an object[], so it goes in as the one constructor argument; T
            // must have a public constructor taking string[,], or Activator throws
            // MissingMethodException.
            return (T)Activator.CreateInstance(typeof(T), ParseCsv(asset.text));
        }

        private static string[,] ParseCsv(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            int width = 0;
            // Strips a leading byte order mark; null or empty text gives a 0 by 0 grid.
            text = (text ?? "").TrimStart('\uFEFF');

            // Runs one step past the end with a made-up '\n', so the last line is ended even
            // without a final line break.
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : '\n';
                // On the made-up end step, even an open quote falls through to the line-break
                // branch, so the row is still closed.
                if (quoted && i < text.Length)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    // A quote only switches mode and is not stored, so text on either side joins:
                    // ab"c,d" gives one field abc,d.
                    quoted = true;
                }
                else if (c == ',')
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n' || c == '\r')
                {
                    // CR LF counts as one line break, and a lone CR also ends a row.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }

                    row.Add(field.ToString());
                    field.Clear();
                    // Keeps a row with two or more fields (even a line of only ",") or a non-empty
                    // first field.
                    if (row.Count > 1 || row[0].Length > 0)
                    {
                        rows.Add(row);
                        width = Math.Max(width, row.Count);
                    }

                    row = new List<string>();
                }
                else
                {
                    field.Append(c);
                }
            }

            var cells = new string[rows.Count, width];
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    // Missing trailing cells become "" so every row has the grid's width.
                    cells[r, c] = c < rows[r].Count ? rows[r][c] : "";
                }
            }

            return cells;
        }
    }
}

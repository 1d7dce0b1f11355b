/*
 * Parses the text formats of the stone config. Requirements.Parse reads Item:Amount lists, and
 * StoneSpec.Parse splits a stone line into model, tint and cost fields, using TryParseTint for the
 * colour and Requirements.Parse for the cost.
 */
using System;
using System.Collections.Generic;

namespace TameBond
{
    // Parsing for the Item:Amount,Item:Amount cost lists.
    public static class Requirements
    {
        // Empty string parses to an empty list, meaning the stone is free. A malformed
        // entry skips the whole list rather than charging a partial cost.
        public static List<Requirement> Parse(string csv, out string error)
        {
            error = null;
            var list = new List<Requirement>();
            foreach (var raw in (csv ?? "").Split(','))
            {
                var entry = raw.Trim();
                if (entry.Length == 0) continue;
                var parts = entry.Split(':');
                // An entry with no item name, a non-integer amount or an amount below 1 is
                // rejected, so "Stone:0" or "Stone" fails while " Wood : 10 " gives Wood with 10.
                if (parts.Length != 2 || parts[0].Trim().Length == 0 ||
                    !int.TryParse(parts[1].Trim(), out var amount) || amount < 1)
                {
                    error = "bad requirement '" + entry + "', expected Item:Amount";
                    return new List<Requirement>();
                }
                list.Add(new Requirement { Item = parts[0].Trim(), Amount = amount });
            }
            return list;
        }
    }

    // One bond stone: its model, its tint and its cost, packed as model | tint | cost.
    public sealed class StoneSpec
    {
        public string Model;
        public string Tint;            // "#rrggbb"
        public List<Requirement> Cost;

        public static StoneSpec Parse(string line, out string error)
        {
            error = null;
            var f = (line ?? "").Split('|');
            var spec = new StoneSpec { Model = f[0].Trim(), Tint = f.Length > 1 ? f[1].Trim() : "", Cost = new List<Requirement>() };
            // An empty model returns with no error, and Build then skips that species quietly.
            if (spec.Model.Length == 0) return spec;
            // One or two fields are accepted, with missing fields read as no tint and a free
            // stone; four or more are an error.
            if (f.Length > 3)
            {
                error = "expected model | tint | cost";
                return spec;
            }
            if (spec.Tint.Length > 0 && !TryParseTint(spec.Tint, out _, out _, out _))
            {
                error = "bad tint '" + spec.Tint + "', expected #rrggbb";
                return spec;
            }
            // On a bad cost the error from Requirements.Parse is passed up and the cost stays an
            // empty list.
            spec.Cost = Requirements.Parse(f.Length > 2 ? f[2] : "", out error);
            return spec;
        }

        public static bool TryParseTint(string hex, out float r, out float g, out float b)
        {
            r = g = b = 0f;
            if (hex == null || hex.Length != 7 || hex[0] != '#') return false;
            if (!int.TryParse(hex.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out var rgb)) return false;
            // Each pair of hex digits becomes a 0 to 1 channel, so "#ff8000" gives r 1, g 128/255
            // (about 0.502) and b 0.
            r = ((rgb >> 16) & 0xff) / 255f;
            g = ((rgb >> 8) & 0xff) / 255f;
            b = (rgb & 0xff) / 255f;
            return true;
        }
    }
}

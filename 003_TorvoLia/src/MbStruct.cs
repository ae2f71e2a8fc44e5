/*
 * Plain data classes describe a house's structure as levels, columns, beams, slabs, footings and
 * piles, plus a document that bundles lot, look and structure over an internal file shell. MbtdDoc
 * exposes the shell's id, revision, author, version and read-only state through read-only
 * properties, and flags the structure as stale when its revision trails the shell's. Fork copies
 * the document shallowly, then gives the copy its own lot and look clones, so edits to those do
 * not reach the original while structure and shell stay shared.
 */
using System;
using System.Collections.Generic;

namespace TorvoLia;

/// <summary>
/// <b>Kết cấu</b> của nhà.
/// </summary>
public class MbStruct : MbMore, IMbOmitNull
{
    public List<MbsLevel> Levels = new();
    public List<MbsColumn> Columns = new();
    public List<MbsBeam> Beams = new();
    public List<MbsSlab> Slabs = new();
    public List<MbsFooting> Footings = new();

    public MbsPiles? Piles;

    public string? Source;
    public long Rev;
    public string? Saved;
}

public class MbsLevel : MbMore, IMbOmitNull
{
    public string? Code;
    public string? Name;
    public double Z;
}

public class MbsColumn : MbMore, IMbOmitNull
{
    public string? Id;
    public string? At;
    public double X, Y;
    public string? From, To;
    public double Z0, Z1;
    public double B, H;
    public double Angle;
    public string? Code;
}

public class MbsBeam : MbMore, IMbOmitNull
{
    public string? Id, Level;
    public double Z;
    public double[]? From, To;
    public double B, H;
    public string? Code;
}

public class MbsSlab : MbMore, IMbOmitNull
{
    public string? Id, Level;
    public double Z, T;
    public string? Code;
    public List<double[]> Poly = new();
}

/// <summary>Móng.</summary>
public class MbsFooting : MbMore, IMbOmitNull
{
    public string? Id;
    public string? Kind;
    public string? At;
    public double X, Y;
    public double Bottom;
    public double L, B, H;
    public double Angle;
    public double[]? Centre;
    public List<double[]>? Piles;
    public string? Code;
}

/// <summary>Cọc.</summary>
public class MbsPiles : MbMore, IMbOmitNull
{
    public double D;
    public double L;
    public int Segments;
}
/// <summary>Nhà đã mở: <see cref="MbLot"/> + <see cref="MbLook"/> + <see cref="MbStruct"/>.</summary>
public class MbtdDoc
{
    public MbLot? Lot;
    public MbLook? Look;
    public MbStruct? Struct;

    public string? Id => F.Id;
    public long Rev => F.Rev;
    public string? By => F.By;
    public int FileVer => F.Ver;
    public bool ReadOnly => F.ReadOnly;
    public string? ReadOnlyWhy => F.Why;

    /// <summary>Kết cấu cũ hơn bản nhà (Rev của kết cấu nhỏ hơn Rev của file).</summary>
    public bool StructStale => Struct != null && Struct.Rev < F.Rev;
    /// <summary>
    /// Starts as a new shell, so the forwarding properties above read its defaults: a fresh id, Ver
    /// 2 and Rev 0.
    /// </summary>
    internal MbFile F = new();

    /// <summary>Bản sao với <see cref="Lot"/> và <see cref="Look"/> riêng; các phần khác dùng chung.</summary>
    public MbtdDoc Fork()
    {
        // MemberwiseClone shares F and Struct with the original, so a change to the shell shows in
        // both documents.
        var c = (MbtdDoc)MemberwiseClone();
        c.Lot = Lot?.Clone();
        c.Look = Look?.Clone();
        return c;
    }
}
/// <summary>Vỏ bản vẽ.</summary>
internal class MbFile
{
    public long Rev;
    public string? By;
    public bool ReadOnly;
    public string? Why;
    /// <summary>
    /// Each new shell gets a random id of 32 hex digits with no hyphens, from the "N" format.
    /// </summary>
    public string? Id = Guid.NewGuid().ToString("N");
    public int Ver = 2;
    public string? Base;
    public Dictionary<string, object?>? Root, ExtraRaw;
    public object? StructRaw;
    public MbStruct? StructParsed;
}

public class MbtdReadOnlyException : InvalidOperationException { public MbtdReadOnlyException(string m) : base(m) { } }

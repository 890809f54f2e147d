namespace Alerts;

/// <summary>A value as a row shows it: a number, a text, or the missing-value text.</summary>
internal sealed class ParameterReading
{
    public ValueKind Kieu;
    public double So;
    public string Chu;
    public bool CoDonVi;
    public bool CanhBao;
    public bool Mono = true;

    public static ParameterReading Create(double so) => new ParameterReading { Kieu = ValueKind.So, So = so };

    public static ParameterReading Create(string missing) => new ParameterReading { Kieu = ValueKind.Khong, Chu = missing };

    public static ParameterReading Create(string text, bool coDonVi) => new ParameterReading { Kieu = ValueKind.Chu, Chu = text, CoDonVi = coDonVi };
}

/// <summary>The display format and unit of a row.</summary>
internal sealed class DisplayFormat(string dinhDangHien, string donViHien)
{
    public readonly string DinhDangHien = dinhDangHien;
    public readonly string DonViHien = donViHien;
}

/// <summary>The scale of a gauge: range, red zone, tick spacing and label divisor.</summary>
internal sealed class GaugeScale
{
    public double Min, Max, Vach = 1, ChiaNhan = 1, VungDoTu = double.NaN;
    public string DonVi = "";
    public string DinhDang = "0";
}

/// <summary>One entry of the checks table: key, labels, SI unit, format, group and flags.</summary>
internal sealed class PidEntry
{
    public string Khoa, NhanVi, NhanEn, DvSi, DinhDang;
    public int Nhom;
    public bool ThayKim, Them;
}

/*
 * Dashboard view models that raise PropertyChanged through ObservableBase.SetField, which stores a
 * value and raises the event only when it differs under the type's default equality. StatusItem,
 * ValueRow and SignalMonitor also keep a PhienBan counter that increases when an update changes
 * something, so a consumer can compare counters to find out whether an item changed since it last
 * looked. ProcedureStep has no such counter. The alert values come from Alerts already computed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dashboard;

internal abstract class ObservableBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns true only when the value changed, so callers can combine the results to decide
    /// whether to bump a counter. The caller's member name is used as the event name unless a name
    /// is passed.
    /// </summary>
    protected bool SetField<T>( ref T field, T value, [CallerMemberName] string? name = null )
    {
        if( EqualityComparer<T>.Default.Equals( field, value ) )
            return false;
        field = value;
        PropertyChanged?.Invoke( this,
            new PropertyChangedEventArgs( name ) );
        return true;
    }
}

internal sealed class StatusItem : ObservableBase
{
    bool _nhay;
    Alerts.SwitchState _tt = Alerts.SwitchState.KhongCo;
    Alerts.AlertLevel _muc = Alerts.AlertLevel.Vang;
    string _chu = "";
    public Alerts.SwitchState Status => _tt;
    public Alerts.AlertLevel Level => _muc;
    /// <summary>
    /// Read-only, so it changes only through Update.
    /// </summary>
    public bool Nhay
    {
        get => _nhay;
    }
    /// <summary>
    /// Setting Text directly raises the notification but does not change PhienBan, which only
    /// Update increments.
    /// </summary>
    public string Text { get => _chu; set => SetField( ref _chu, value ); }
    public Alerts.WarningType Hinh { get; }
    public string Ten { get; }
    public int PhienBan { get; private set; }
    public StatusItem( Alerts.WarningType h, string ten ) { Hinh = h; Ten = ten; }
    public void Update( Alerts.SwitchState tt, Alerts.AlertLevel muc, string chu, bool nhay )
    {
        // The non-short-circuit | makes all four SetField calls run, so every changed field is
        // stored and notified. PhienBan is still bumped only once per call, however many fields
        // changed.
        if( SetField( ref _tt, tt, nameof( Status ) ) | SetField( ref _muc, muc, nameof( Level ) ) | SetField( ref _nhay, nhay, nameof( Nhay ) ) | SetField( ref _chu, chu ?? "", nameof( Text ) ) )
            PhienBan++;
    }
}

internal sealed class ValueRow : ObservableBase
{
    bool _co;
    bool _canhBao;
    public string Key { get; }
    public string Ten { get; }
    public Alerts.DisplayFormat? Format { get; }
    public string GiaTri { get; set { SetField( ref field, value ); } } = "—";
    public string DonVi { get; set { SetField( ref field, value ); } } = "";
    public bool HasValue { get => _co; set => SetField( ref _co, value ); }
    public bool CanhBao { get => _canhBao; set => SetField( ref _canhBao, value ); }
    public Alerts.ValueKind Kieu { get; set => SetField( ref field, value ); } = Alerts.ValueKind.Khong;
    public bool Mono { get => _mono; set => SetField( ref _mono, value ); }
    bool _mono = true;
    public int PhienBan { get; private set; }
    public ValueRow( string key, string ten, Alerts.DisplayFormat? format = null )
    {
        Key = key; Ten = ten; Format = format;
        // Every PropertyChanged raised by this row, including those for its own setters,
        // increments PhienBan through CountChange.
        PropertyChanged += CountChange;
    }
    public void ApplyResult( Alerts.ParameterReading k )
    {
        // Mono is true for every kind except text, which uses the reading's own Mono flag.
        Kieu = k.Kieu; HasValue = k.Kieu != Alerts.ValueKind.Khong; CanhBao = k.CanhBao; Mono = k.Kieu != Alerts.ValueKind.Chu || k.Mono;
        // Numbers use the Format's display pattern and unit, or "0.#" and no unit when there is no
        // Format. For example, 12.34 becomes "12.3". Text gets the unit only when the reading asks
        // for one and a Format exists.
        if( k.Kieu == Alerts.ValueKind.So )
        { GiaTri = k.So.ToString( Format is not null ? Format.DinhDangHien : "0.#", System.Globalization.CultureInfo.InvariantCulture ); DonVi = Format is not null ? Format.DonViHien : ""; }
        else if( k.Kieu == Alerts.ValueKind.Chu )
        { GiaTri = k.Chu ?? ""; DonVi = k.CoDonVi && Format is not null ? Format.DonViHien : ""; }
        else { GiaTri = k.Chu ?? ""; DonVi = ""; }
    }
    /// <summary>
    /// When co is false the kind becomes Trong and the text is empty, but donVi is still applied.
    /// For example, 12.345 with format "0.0" gives "12.3".
    /// </summary>
    public void SetValue( double gt, bool co, string dinhDang, string donVi )
    {
        Kieu = co ? Alerts.ValueKind.So : Alerts.ValueKind.Trong;
        HasValue = co; Mono = true; CanhBao = false;
        GiaTri = co ? gt.ToString( dinhDang, System.Globalization.CultureInfo.InvariantCulture ) : "";
        DonVi = donVi;
    }
    /// <summary>
    /// Increments once for each property notification, so one ApplyResult call can add several.
    /// </summary>
    void CountChange( object? _, PropertyChangedEventArgs __ ) => PhienBan++;
}

internal sealed class SignalMonitor : ObservableBase
{
    public string Khoa;
    public string Ten;
    public string DonViSi;
    public readonly Alerts.GaugeScale Range;
    double _gt;
    bool _co;
    int _baoDong;
    double _doTu;
    string _lyDo = "";
    double _vungTu = double.NaN;
    double _vungDen = double.NaN;
    public string DonVi { get; set; }
    public double GiaTri => _gt;
    public bool Co => _co;
    public int BaoDong => _baoDong;
    public string LyDoBaoDong => _lyDo;
    public double Min => Range.Min;
    public double Max => Range.Max;
    public double DoTu => _doTu;
    public double VungTu => _vungTu;
    public double VungDen => _vungDen;
    public int PhienBan { get; private set; }
    /// <summary>
    /// The starting reference comes from the scale, and the unit falls back to the scale's unit
    /// when donVi is null.
    /// </summary>
    public SignalMonitor( string khoa, string ten, string donViSi, Alerts.GaugeScale range, string? donVi = null )
    { Khoa = khoa; Ten = ten; DonViSi = donViSi; Range = range; _doTu = range.VungDoTu; DonVi = donVi ?? range.DonVi; }
    public void SetReading( double gt, bool co )
    {
        // Both fields are always stored, and the counter increases at most once per call.
        if( SetField( ref _gt, gt, nameof( GiaTri ) ) |
            SetField( ref _co, co, nameof( Co ) ) )
            PhienBan++;
    }
    public void SetAlarm( int mucBaoDong, string lyDo )
    {
        if( SetField( ref _baoDong, mucBaoDong, nameof( BaoDong ) ) |
            SetField( ref _lyDo, lyDo ?? "", nameof( LyDoBaoDong ) ) )
            PhienBan++;
    }
    /// <summary>
    /// The NaN check is needed because NaN never equals NaN, so without it NaN followed by NaN
    /// would bump PhienBan on every call. This method and SetRegion change only the counter and
    /// raise no PropertyChanged.
    /// </summary>
    public void SetReference( double doTu )
    {
        if( double.IsNaN( doTu ) && double.IsNaN( _doTu ) )
            return;

        if( doTu != _doTu )
        { _doTu = doTu; PhienBan++; }
    }
    /// <summary>
    /// Returns early only when both bounds match, treating two NaNs as equal. Any other change
    /// replaces both bounds and bumps PhienBan once.
    /// </summary>
    public void SetRegion( double vungTu, double vungDen )
    {
        if( _vungTu.Equals( vungTu ) || double.IsNaN( _vungTu ) && double.IsNaN( vungTu ) )
            if( _vungDen.Equals( vungDen ) || double.IsNaN( _vungDen ) && double.IsNaN( vungDen ) )
                return;

        _vungTu = vungTu; _vungDen = vungDen; PhienBan++;
    }
}

/// <summary>
/// Each settable property except Index raises PropertyChanged when its value changes.
/// </summary>
internal sealed class ProcedureStep : ObservableBase
{
    bool _hien;
    Alerts.TaskStatus _trang;
    double _tich;
    double _giu;
    public int Index { get; set; }
    public string Ten { get; set { SetField( ref field, value ); } } = "";
    public string TrangThai { get; set { SetField( ref field, value ); } } = "";
    public string ChiTiet { get; set { SetField( ref field, value ); } } = "";
    public bool LaHienTai { get => _hien; set => SetField( ref _hien, value ); }
    public Alerts.TaskStatus Trang { get => _trang; set => SetField( ref _trang, value ); }
    public double TichGiay { get => _tich; set => SetField( ref _tich, value ); }
    public double GiuGiay { get => _giu; set => SetField( ref _giu, value ); }
}

/*
 * Connects to a flight simulator through SimConnect and turns its data into TelemetrySample
 * snapshots. TryConnect opens the connection against a window handle and registers a core
 * telemetry definition, then several optional groups and many single-variable probes; each
 * optional part catches its own failure, so a variable the simulator lacks switches off only that
 * part. The caller then calls RequestUpdate on its own schedule and passes window messages to
 * HandleWindowMessage, which pumps SimConnect so that replies reach OnRecvSimobjectDataBytype.
 * Group and probe replies are cached in fields, and each core telemetry reply combines them into a
 * new LatestSample with a keyed extra dictionary. A quit message, or a throw while requesting or
 * receiving, runs HandleDisconnect, which clears every cache and flag and raises Disconnected.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;

namespace TeltaZa.SimConnectBridge;

public class SimConnectService : IDisposable
{
    /// <summary>
    /// Message id that SimConnect posts to the window given to TryConnect when data is waiting;
    /// HandleWindowMessage ignores every other message. The value equals WM_USER + 2.
    /// </summary>
    public const int WM_USER_SIMCONNECT = 0x0402;

    /// <summary>
    /// Null while disconnected. TryConnect returns early when it is set, and HandleDisconnect
    /// disposes and nulls it so that the next TryConnect starts over.
    /// </summary>
    private SimConnect? _simConnect;
    /// <summary>
    /// Per-probe arrays indexed like Probes: whether registration and requests succeeded, the last
    /// value received, and the Environment.TickCount64 time it arrived, where 0 means no value
    /// since the last registration or disconnect.
    /// </summary>
    private readonly bool[] _probeRegistered = new bool[Probes.Length];
    private readonly double[] _probeValues = new double[Probes.Length];
    private readonly long[] _probeSeenAt = new long[Probes.Length];
    /// <summary>
    /// Probe i uses request and definition id ProbeBase + i, which keeps probe ids clear of the
    /// Request and Definition members 0 through 9.
    /// </summary>
    private const int ProbeBase = 1000;
    private const int ProbeEveryTicks = 3;
    /// <summary>
    /// Counts RequestUpdate calls, and RequestProbes sends on ticks 0, 3, 6 and so on;
    /// HandleDisconnect resets it to 0.
    /// </summary>
    private int _probeTick;
    /// <summary>
    /// One flag per optional group. RegisterMore sets it when the group registers, RequestUpdate
    /// reads it to decide whether to request the group, and HandleDisconnect clears it.
    /// </summary>
    private bool _configRegistered;
    private bool _enginesRegistered;
    private bool _environmentRegistered;
    private bool _dynamicsRegistered;
    private bool _navRegistered;
    private bool _identityRegistered;
    private bool _loadRegistered;
    /// <summary>
    /// Latest reply for each group, or null before its first reply; BuildExtra reads only the
    /// groups that are non-null.
    /// </summary>
    private LoadStruct? _load;
    private ConfigStruct? _config;
    private EnginesStruct? _engines;
    private EnvironmentStruct? _environment;
    private DynamicsStruct? _dynamics;
    private NavStruct? _nav;
    private IdentityStruct? _identity;
    /// <summary>
    /// Every table is registered in order as FLOAT64 values, so its entries must match the fields
    /// of its struct one for one and in the same order. RegisterGroup refuses a table whose length
    /// differs from the struct's field count. Bool entries here are read as numbers and turned into
    /// true or false by PutSwitch.
    /// </summary>
    private static readonly (string Name, string Unit)[] ConfigVars =
    [
        ("FLAPS HANDLE PERCENT", "percent"),
        ("GEAR HANDLE POSITION", "bool"),
        ("SPOILERS HANDLE POSITION", "percent"),
        ("BRAKE PARKING POSITION", "bool"),
        ("LIGHT LANDING", "bool"),
        ("LIGHT STROBE", "bool"),
        ("LIGHT NAV", "bool"),
        ("LIGHT BEACON", "bool"),
        ("AUTOPILOT MASTER", "bool"),
        ("ELEVATOR TRIM PCT", "percent"),
    ];

    /// <summary>
    /// BuildEngineVars yields 5 names × 4 engines = 20 entries, name by name, which lines up with
    /// EnginesStruct: Throttle1..4, then N11..N14, and so on.
    /// </summary>
    private static readonly (string Name, string Unit)[] EngineVars = BuildEngineVars();

    /// <summary>
    /// Feeds EnvironmentStruct field by field; the precipitation state is passed on as a number
    /// under "prc".
    /// </summary>
    private static readonly (string Name, string Unit)[] EnvironmentVars =
    [
        ("AMBIENT TEMPERATURE", "celsius"),
        ("TOTAL AIR TEMPERATURE", "celsius"),
        ("AMBIENT PRESSURE", "millibars"),
        ("SEA LEVEL PRESSURE", "millibars"),
        ("AMBIENT WIND VELOCITY", "knots"),
        ("AMBIENT WIND DIRECTION", "degrees"),
        ("AMBIENT VISIBILITY", "meters"),
        ("AMBIENT IN CLOUD", "bool"),
        ("AMBIENT PRECIP STATE", "mask"),
    ];

    /// <summary>
    /// Feeds DynamicsStruct; BuildExtra reverses the sign of both pitch values.
    /// </summary>
    private static readonly (string Name, string Unit)[] DynamicsVars =
    [
        ("G FORCE", "gforce"),
        ("PLANE PITCH DEGREES", "degrees"),
        ("AIRSPEED TRUE", "knots"),
        ("AIRSPEED MACH", "mach"),
        ("INCIDENCE ALPHA", "degrees"),
        ("INCIDENCE BETA", "degrees"),
        ("STALL WARNING", "bool"),
        ("OVERSPEED WARNING", "bool"),
        ("PLANE TOUCHDOWN PITCH DEGREES", "degrees"),
        ("PLANE TOUCHDOWN BANK DEGREES", "degrees"),
    ];

    /// <summary>
    /// Feeds NavStruct; every entry is read as a double, and BuildExtra rounds the transponder and
    /// zulu time to whole numbers.
    /// </summary>
    private static readonly (string Name, string Unit)[] NavVars =
    [
        ("TRANSPONDER CODE:1", "bco16"),
        ("COM ACTIVE FREQUENCY:1", "MHz"),
        ("NAV ACTIVE FREQUENCY:1", "MHz"),
        ("GPS WP DISTANCE", "nautical miles"),
        ("ZULU TIME", "seconds"),
        ("CRASH FLAG", "bool"),
        ("SIM DISABLED", "bool"),
    ];

    /// <summary>
    /// Feeds LoadStruct. BuildExtra multiplies the first two entries into a capacity in pounds and
    /// reports the flap index only when the position count is at least 1.
    /// </summary>
    private static readonly (string Name, string Unit)[] LoadVars =
    [
        ("FUEL TOTAL CAPACITY", "gallons"),
        ("FUEL WEIGHT PER GALLON", "pounds"),
        ("FLAPS HANDLE INDEX", "number"),
        ("FLAPS NUM HANDLE POSITIONS", "number"),
    ];

    // Engine variables are declared for all four slots; only the installed
    // engines are read.
    private static (string Name, string Unit)[] BuildEngineVars()
    {
        // The outer loop runs over names and the inner one over engines, giving ":1" through ":4"
        // for one name before the next; swapping the loops would misalign every EnginesStruct
        // field after Throttle1.
        var vars = new List<(string Name, string Unit)>();
        foreach (var (name, unit) in new[]
        {
            ("GENERAL ENG THROTTLE LEVER POSITION", "percent"),
            ("TURB ENG CORRECTED N1", "percent"),
            ("ENG FUEL FLOW PPH", "pounds per hour"),
            ("GENERAL ENG EXHAUST GAS TEMPERATURE", "celsius"),
            ("GENERAL ENG OIL TEMPERATURE", "celsius"),
        })
        {
            for (var engine = 1; engine <= 4; engine++)
                vars.Add(($"{name}:{engine}", unit));
        }

        return [.. vars];
    }

    // One-number readings fetched every third tick and kept for 30 s.
    private const int ProbeFreshMilliseconds = 30000;

    /// <summary>
    /// Key is the name in the extra dictionary. Several probes may share a key, and the earliest
    /// one in Probes with a fresh, finite value wins. Digits is the rounding, Switch probes become
    /// booleans, and Engine is the 1-based engine slot, or 0 for probes that are not per engine.
    /// </summary>
    private sealed record Probe(string Key, string Name, string Unit, int Digits,
        ProbeKind Kind = ProbeKind.Number, int Engine = 0);

    private enum ProbeKind { Number, Switch }

    /// <summary>
    /// Static initializers run in textual order and BuildProbes uses only its local list, so Probes
    /// is ready before any instance exists, and the per-probe instance arrays are sized from it.
    /// </summary>
    private static readonly Probe[] Probes = BuildProbes();

    private static Probe[] BuildProbes()
    {
        // Position in this list is the probe index, so it fixes the request id and the precedence
        // between probes that share a key.
        var probes = new List<Probe>();
        // Flight.
        Add("alti", "INDICATED ALTITUDE", "feet", 0);
        Add("hdm", "PLANE HEADING DEGREES MAGNETIC", "degrees", 0);
        Add("vwy", "VELOCITY WORLD Y", "feet per minute", 0);
        Add("ail", "AILERON POSITION", "percent", 0);
        Add("elev", "ELEVATOR POSITION", "percent", 0);
        Add("rud", "RUDDER POSITION", "percent", 0);
        // Aircraft systems.
        Add("gearp", "GEAR TOTAL PCT EXTENDED", "percent", 0);
        Add("flpl", "TRAILING EDGE FLAPS LEFT PERCENT", "percent", 0);
        Add("pbi", "BRAKE PARKING INDICATOR", "bool", 0, ProbeKind.Switch);
        Add("amps", "ELECTRICAL TOTAL LOAD AMPS", "amperes", 0);
        Add("pth", "PITOT HEAT", "bool", 0, ProbeKind.Switch);
        Add("cabalt", "PRESSURIZATION CABIN ALTITUDE", "feet", 0);
        // Second source under the same key: it is used only when the pressurization reading above
        // is stale, unregistered or not finite.
        Add("cabalt", "PNEUMATICS CABIN ALTITUDE", "feet", 0);
        Add("cabp", "CABIN PRESSURE", "psi", 1);
        Add("wear", "WEAR AND TEAR LEVEL", "percent", 0);
        Add("hydq", "HYDRAULIC RESERVOIR QUANTITY", "gallons", 2);
        Add("ldtv", "LIQUID DROPPING TANK CURRENT VOLUME", "gallons", 0);
        // Autopilot and instruments.
        Add("apfd", "AUTOPILOT FLIGHT DIRECTOR ACTIVE", "bool", 0, ProbeKind.Switch);
        Add("aphd", "AUTOPILOT HEADING LOCK DIR", "degrees", 0);
        Add("apalt", "AUTOPILOT ALTITUDE LOCK VAR", "feet", 0);
        Add("hsib", "HSI BEARING", "degrees", 0);
        Add("adfr", "ADF RADIAL:1", "degrees", 0);
        // Environment and time.
        Add("twt", "TOTAL WORLD TIME", "seconds", 0);
        Add("lt", "LOCAL TIME", "seconds", 0);
        Add("ldoy", "LOCAL DAY OF YEAR", "number", 0);
        Add("mvar", "MAGVAR", "degrees", 1);
        Add("galt", "GROUND ALTITUDE", "feet", 0);
        Add("slt", "SEA LEVEL AMBIENT TEMPERATURE", "celsius", 1);
        Add("amd", "AMBIENT DENSITY", "kilogram per cubic meter", 3);
        Add("baro", "BAROMETER PRESSURE", "millibars", 0);
        Add("awx", "AIRCRAFT WIND X", "knots", 1);
        Add("awy", "AIRCRAFT WIND Y", "knots", 1);
        Add("awz", "AIRCRAFT WIND Z", "knots", 1);
        Add("prcr", "AMBIENT PRECIP RATE", "millimeters of water", 2);
        Add("cldd", "ENV CLOUD DENSITY", "number", 2);
        Add("smk", "AMBIENT IN SMOKE", "bool", 0, ProbeKind.Switch);
        // Traffic.
        Add("tcab", "TCAS INTRUDER BEARING:1", "degrees", 0);
        Add("tcad", "TCAS INTRUDER DISTANCE:1", "nautical miles", 1);
        Add("tcar", "TCAS INTRUDER RELATIVE ALTITUDE:1", "feet", 0);
        // Engines, one slot per engine.
        AddPerEngine("n2", ["TURB ENG N2", "TURB ENG CORRECTED N2", "ENG N2 RPM"], "percent", 1);
        AddPerEngine("rpm", ["RECIP ENG ENGINE RPM", "GENERAL ENG RPM"], "rpm", 0);
        AddPerEngine("oilp", ["ENG OIL PRESSURE", "GENERAL ENG OIL PRESSURE"], "psi", 0);
        // Combustion is added as a Number probe, so "comb" reaches the dictionary as an array of
        // rounded doubles rather than booleans.
        AddPerEngine("comb", ["GENERAL ENG COMBUSTION"], "bool", 0);
        return [.. probes];

        void Add(string key, string name, string unit, int digits = 0, ProbeKind kind = ProbeKind.Number) => probes.Add(new(key, name, unit, digits, kind));

        void AddPerEngine(string key, string[] names, string unit, int digits = 0)
        {
            // Gives name-major order; for "rpm" that is RECIP ENG ENGINE RPM:1..4, then GENERAL
            // ENG RPM:1..4.
            foreach (var name in names)
                for (var engine = 1; engine <= 4; engine++) probes.Add(new(key, $"{name}:{engine}", unit, digits, ProbeKind.Number, engine));
        }
    }

    public bool IsConnected { get; private set; }

    /// <summary>
    /// Replaced by every core telemetry reply and set to null by HandleDisconnect; callers read it
    /// after messages have been pumped.
    /// </summary>
    public TelemetrySample? LatestSample { get; private set; }

    /// <summary>
    /// Raised at the end of HandleDisconnect, after all state is cleared, so handlers see
    /// IsConnected as false and can call TryConnect again.
    /// </summary>
    public event Action? Disconnected;

    /// <summary>
    /// Opens the connection and registers every definition, or returns true at once if a connection
    /// already exists. Only the core steps can reach the catch below, which clears the reference
    /// and returns false.
    /// </summary>
    public bool TryConnect(IntPtr windowHandle)
    {
        if (_simConnect is not null)
            return true;

        try
        {
            _simConnect = new SimConnect("TeltaZa Bridge", windowHandle, WM_USER_SIMCONNECT, null!, 0);
            // The core definition order must match TelemetryStruct exactly: two 256-character
            // strings, six doubles, two ints, four combustion ints, then four RPM doubles.
            _simConnect.AddToDataDefinition(Definition.Telemetry, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "ATC ID", null, SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "NUMBER OF ENGINES", "number", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
            // All four engine slots are always read, and the engine-on test in
            // OnRecvSimobjectDataBytype checks all of them whatever the engine count.
            for (var engine = 1; engine <= 4; engine++)
                _simConnect.AddToDataDefinition(Definition.Telemetry, $"GENERAL ENG COMBUSTION:{engine}", "bool", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
            for (var engine = 1; engine <= 4; engine++)
                _simConnect.AddToDataDefinition(Definition.Telemetry, $"GENERAL ENG RPM:{engine}", "rpm", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.RegisterDataDefineStruct<TelemetryStruct>(Definition.Telemetry);
            // The optional registrations follow the core one. Each catches its own failure, so a
            // missing variable in them does not fail the connection.
            RegisterExtra();
            RegisterRating();
            RegisterMore();
            // Replies for every definition (core, Extra, Rating, groups and probes) arrive through
            // this one handler, which tells them apart by request id.
            _simConnect.OnRecvSimobjectDataBytype += OnRecvSimobjectDataBytype;
            // A quit message from the simulator takes the same path as a lost connection.
            _simConnect.OnRecvQuit += (_, _) => HandleDisconnect();
            _simConnect.OnRecvException += (_, _) => { };
            IsConnected = true;
            return true;
        }
        catch
        {
            _simConnect = null;
            IsConnected = false;
            return false;
        }
    }

    /// <summary>
    /// Each call is one tick: probes on every third tick, then the core request, then each
    /// registered optional definition. Replies arrive later through HandleWindowMessage. Any throw
    /// here counts as a lost connection.
    /// </summary>
    public void RequestUpdate()
    {
        if (_simConnect is null)
            return;

        try
        {
            // Probes go first. RequestProbes catches failures per probe, so a failing probe is
            // switched off instead of ending the connection.
            RequestProbes();
            _simConnect.RequestDataOnSimObjectType(Request.Telemetry, Definition.Telemetry, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
            if (_extraRegistered)
                _simConnect.RequestDataOnSimObjectType(Request.Extra, Definition.Extra, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
            if (_ratingRegistered)
                _simConnect.RequestDataOnSimObjectType(Request.Rating, Definition.Rating, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
            RequestIf(_configRegistered, Request.Config, Definition.Config);
            RequestIf(_enginesRegistered, Request.Engines, Definition.Engines);
            RequestIf(_environmentRegistered, Request.Environment, Definition.Environment);
            RequestIf(_dynamicsRegistered, Request.Dynamics, Definition.Dynamics);
            RequestIf(_navRegistered, Request.Nav, Definition.Nav);
            RequestIf(_identityRegistered, Request.Identity, Definition.Identity);
            RequestIf(_loadRegistered, Request.Load, Definition.Load);
        }
        catch
        {
            HandleDisconnect();
        }
    }

    /// <summary>
    /// Sends a request only for a registered definition; _simConnect is non-null here because
    /// RequestUpdate checks it first.
    /// </summary>
    private void RequestIf(bool registered, Request request, Definition definition)
    {
        if (!registered)
            return;

        _simConnect!.RequestDataOnSimObjectType(request, definition, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
    }

    /// <summary>
    /// Meant for the window's message loop. ReceiveMessage raises the SimConnect events during this
    /// call, so the handlers run on that thread. A throw is treated as a lost connection.
    /// </summary>
    public void HandleWindowMessage(int message)
    {
        if (message != WM_USER_SIMCONNECT)
            return;

        try
        {
            _simConnect?.ReceiveMessage();
        }
        catch
        {
            HandleDisconnect();
        }
    }

    // Extended flight data. Optional: a simulator without some of these
    // variables makes registration fail, which must not disable the core flow.
    private void RegisterExtra()
    {
        // The flag and cache are cleared first, so a failed attempt leaves the group off and no
        // earlier reply is used.
        _extraRegistered = false;
        _extra = null;
        try
        {
            _simConnect!.AddToDataDefinition(Definition.Extra, "PLANE TOUCHDOWN NORMAL VELOCITY", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Extra, "FUEL TOTAL QUANTITY WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Extra, "TOTAL WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Extra, "EMPTY WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.RegisterDataDefineStruct<ExtraStruct>(Definition.Extra);
            _extraRegistered = true;
        }
        catch
        {
            _extraRegistered = false;
        }
    }

    /// <summary>
    /// Registers every entry of vars as a FLOAT64 in one definition mapped onto T. Returns false
    /// before touching SimConnect when T's public field count differs from vars.Length
    /// (EnginesStruct has 20 fields against 20 engine entries, so it passes), and returns false on
    /// any throw, which leaves the caller's flag off.
    /// </summary>
    private bool RegisterGroup<T>(Definition definition, (string Name, string Unit)[] vars) where T : struct
    {
        try
        {
            if (typeof(T).GetFields().Length != vars.Length)
                return false;
            foreach (var (name, unit) in vars)
                _simConnect!.AddToDataDefinition(definition, name, unit, SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.RegisterDataDefineStruct<T>(definition);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void RegisterMore()
    {
        // Cached group replies are cleared before registration. Probes, groups and identity then
        // each set their own flag, so any subset may end up on.
        _config = null; _engines = null; _environment = null; _dynamics = null; _nav = null; _identity = null; _load = null;
        RegisterProbes();
        _loadRegistered = RegisterGroup<LoadStruct>(Definition.Load, LoadVars);
        _configRegistered = RegisterGroup<ConfigStruct>(Definition.Config, ConfigVars);
        _enginesRegistered = RegisterGroup<EnginesStruct>(Definition.Engines, EngineVars);
        _environmentRegistered = RegisterGroup<EnvironmentStruct>(Definition.Environment, EnvironmentVars);
        _dynamicsRegistered = RegisterGroup<DynamicsStruct>(Definition.Dynamics, DynamicsVars);
        _navRegistered = RegisterGroup<NavStruct>(Definition.Nav, NavVars);
        try
        {
            // Identity strings are read as STRING32 to match the 32-character fields of
            // IdentityStruct.
            _simConnect!.AddToDataDefinition(Definition.Identity, "ATC TYPE", null, SIMCONNECT_DATATYPE.STRING32, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Identity, "ATC MODEL", null, SIMCONNECT_DATATYPE.STRING32, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Identity, "ATC AIRLINE", null, SIMCONNECT_DATATYPE.STRING32, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Identity, "ATC FLIGHT NUMBER", null, SIMCONNECT_DATATYPE.STRING32, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.RegisterDataDefineStruct<IdentityStruct>(Definition.Identity);
            _identityRegistered = true;
        }
        catch { _identityRegistered = false; }
    }
    // Each probe has its own definition, so a variable the simulator lacks
    // only disables that probe.
    private void RegisterProbes()
    {
        // Clearing the seen times drops values from a former connection, so AddProbes waits for
        // new replies.
        Array.Clear(_probeRegistered);
        Array.Clear(_probeSeenAt);
        for (var i = 0; i < Probes.Length; i++)
        {
            try
            {
                // For example, probe index 5 uses definition 1005 and later request 1005.
                var definition = (Definition)(ProbeBase + i);
                _simConnect!.AddToDataDefinition(definition, Probes[i].Name, Probes[i].Unit, SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                // Every probe marshals into the single-double ProbeStruct.
                _simConnect.RegisterDataDefineStruct<ProbeStruct>(definition);
                _probeRegistered[i] = true;
            }
            catch
            {
                _probeRegistered[i] = false;
            }
        }
    }

    /// <summary>
    /// Rating and Extra flags and caches follow the same rules as the group fields: their Register
    /// method sets them and HandleDisconnect clears them.
    /// </summary>
    private bool _ratingRegistered;
    private RatingStruct? _rating;
    private bool _extraRegistered;
    private ExtraStruct? _extra;
    private void RequestProbes()
    {
        // Post-increment: tick 0 sends, ticks 1 and 2 return, tick 3 sends, so each probe is
        // requested at most once per three RequestUpdate calls.
        if (_probeTick++ % ProbeEveryTicks != 0)
            return;

        // A probe whose request throws stays off until the next registration.
        for (var i = 0; i < Probes.Length; i++)
            if (_probeRegistered[i]) try { _simConnect!.RequestDataOnSimObjectType((Request)(ProbeBase + i), (Definition)(ProbeBase + i), 0, SIMCONNECT_SIMOBJECT_TYPE.USER); } catch { _probeRegistered[i] = false; }
    }

    /// <summary>
    /// Stores a probe reply in its slot. Returns true for every id in the probe range even when the
    /// cast fails, so such a reply is never read as core telemetry.
    /// </summary>
    private bool TryStoreProbe(SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
    {
        if (data.dwRequestID < ProbeBase || data.dwRequestID >= ProbeBase + Probes.Length)
            return false;

        try
        {
            // For example, request id 1012 maps to slot 12.
            var slot = (int)data.dwRequestID - ProbeBase;
            _probeValues[slot] = ((ProbeStruct)data.dwData[0]).Value;
            _probeSeenAt[slot] = Environment.TickCount64;
        }
        catch { }
        return true;
    }

    // Engine probes fill one slot per engine; a family is reported only when
    // every installed engine has a value.
    private void AddProbes(Dictionary<string, object?> extra, int engineCount)
    {
        var now = Environment.TickCount64;
        // Per-engine values are gathered by key, one four-slot array per key, and reported after
        // the loop.
        var spread = new Dictionary<string, double?[]>(StringComparer.Ordinal);
        for (var i = 0; i < Probes.Length; i++)
        {
            var probe = Probes[i];
            // Skips probes never received (seen time 0) or older than 30 s. A value seen at 100000
            // ms with now at 131000 ms gives 31000 > 30000, so it is dropped.
            if (!_probeRegistered[i] || _probeSeenAt[i] == 0 || now - _probeSeenAt[i] > ProbeFreshMilliseconds)
                continue;
            // A key already present wins, whether a group set it earlier in BuildExtra or an
            // earlier probe with the same key set it.
            if (extra.ContainsKey(probe.Key))
                continue;

            var value = _probeValues[i];
            if (!double.IsFinite(value))
                continue;

            if (probe.Engine > 0)
            {
                // Slots beyond the installed engines are ignored, with engineCount clamped to 0–4;
                // with 2 engines only Engine 1 and 2 probes count.
                if (probe.Engine <= Math.Clamp(engineCount, 0, 4))
                {
                    if (!spread.TryGetValue(probe.Key, out var values))
                        spread[probe.Key] = values = new double?[4];
                    // ??= keeps the first value per slot, so a fallback name fills only the slots
                    // earlier names left empty, and one array may mix sources across engines.
                    values[probe.Engine - 1] ??= Math.Round(value, probe.Digits);
                }
                continue;
            }

            if (probe.Kind == ProbeKind.Switch)
                PutSwitch(extra, probe.Key, value);
            else
                Put(extra, probe.Key, value, probe.Digits);
        }
        foreach (var (key, values) in spread)
        {
            // With engineCount 2 and slots [91.2, 90.8, null, null] the key gets [91.2, 90.8]. A
            // null in either of the first two leaves the key out, and engineCount 0 reports
            // nothing.
            var used = values.Take(Math.Clamp(engineCount, 0, 4)).ToArray();
            if (used.Length > 0 && used.All(v => v is not null) && !extra.ContainsKey(key))
                extra[key] = used.Select(v => v!.Value).ToArray();
        }
    }

    /// <summary>
    /// Feeds RatingValue and the slew flag. The slew variable is the only INT32 here and the last
    /// field of RatingStruct, so the order must stay as written.
    /// </summary>
    private void RegisterRating()
    {
        _ratingRegistered = false;
        _rating = null;
        try
        {
            _simConnect!.AddToDataDefinition(Definition.Rating, "AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Rating, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Rating, "PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Rating, "SIMULATION RATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Rating, "IS SLEW ACTIVE", "bool", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.RegisterDataDefineStruct<RatingStruct>(Definition.Rating);
            _ratingRegistered = true;
        }
        catch
        {
            _ratingRegistered = false;
        }
    }

    // Returns false for an unknown request id.
    private bool TryStoreGroup(SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
    {
        try
        {
            // Only the seven group ids are matched; any other id falls through to return false.
            switch ((Request)data.dwRequestID)
            {
                case Request.Config:
                    _config = (ConfigStruct)data.dwData[0];
                    return true;
                case Request.Engines:
                    _engines = (EnginesStruct)data.dwData[0];
                    return true;
                case Request.Environment:
                    _environment = (EnvironmentStruct)data.dwData[0];
                    return true;
                case Request.Dynamics:
                    _dynamics = (DynamicsStruct)data.dwData[0];
                    return true;
                case Request.Nav:
                    _nav = (NavStruct)data.dwData[0];
                    return true;
                case Request.Identity:
                    _identity = (IdentityStruct)data.dwData[0];
                    return true;
                case Request.Load:
                    _load = (LoadStruct)data.dwData[0];
                    return true;
            }
        }
        catch { return true; }
        return false;
    }

    /// <summary>
    /// NaN and infinity become null; other values are rounded, so 12.34 with 1 digit gives 12.3.
    /// </summary>
    private static double? Number(double value, int digits = 1) => double.IsFinite(value) ? Math.Round(value, digits) : null;

    /// <summary>
    /// A non-finite value leaves the key out and keeps any value already stored under it.
    /// </summary>
    private static void Put(Dictionary<string, object?> extra, string key, double value, int digits = 1)
    {
        if (Number(value, digits) is double d)
            extra[key] = d;
    }

    /// <summary>
    /// The 0.5 threshold turns a 0 or 1 reading into false or true; a non-finite value leaves the
    /// key out.
    /// </summary>
    private static void PutSwitch(Dictionary<string, object?> extra, string key, double value)
    {
        if (double.IsFinite(value))
            extra[key] = value > 0.5;
    }

    // Engine values keep one entry per installed engine and are stored only
    // when every one of them is a number.
    private static void PutList(Dictionary<string, object?> extra, string key, int count, params double[] values)
    {
        // Count is clamped to 0–4 and values are rounded to 1 digit. Count 2 with [55.12, NaN, …]
        // gives [55.1, null], so the key is left out.
        var used = values.Take(Math.Clamp(count, 0, 4)).Select(v => Number(v)).ToList();
        if (used.Count > 0 && used.All(v => v is not null))
            extra[key] = used.Select(v => v!.Value).ToArray();
    }

    /// <summary>
    /// Order matters: group values are written first, then AddProbes, which skips keys already
    /// present, then identity text. Returns null instead of an empty dictionary.
    /// </summary>
    private IReadOnlyDictionary<string, object?>? BuildExtra(int engineCount)
    {
        var extra = new Dictionary<string, object?>();

        if (_config is { } c)
        {
            Put(extra, "flp", c.Flaps, 0);
            PutSwitch(extra, "gear", c.Gear);
            Put(extra, "spl", c.Spoilers, 0);
            PutSwitch(extra, "pbrk", c.ParkingBrake);
            PutSwitch(extra, "llt", c.LandingLight);
            PutSwitch(extra, "stb", c.StrobeLight);
            PutSwitch(extra, "nvl", c.NavLight);
            PutSwitch(extra, "bcn", c.BeaconLight);
            PutSwitch(extra, "ap", c.Autopilot);
            Put(extra, "trim", c.Trim, 0);
        }
        if (_engines is { } en)
        {
            PutList(extra, "thr", engineCount, en.Throttle1, en.Throttle2, en.Throttle3, en.Throttle4);
            PutList(extra, "n1", engineCount, en.N11, en.N12, en.N13, en.N14);
            PutList(extra, "ff", engineCount, en.FuelFlow1, en.FuelFlow2, en.FuelFlow3, en.FuelFlow4);
            if (engineCount > 0)
            {
                // Total fuel flow over the installed engines, only when all of them are finite:
                // 1200.4 and 1180.2 pph give 2380.6, stored as 2381.
                var flows = new[] { en.FuelFlow1, en.FuelFlow2, en.FuelFlow3, en.FuelFlow4 }.Take(Math.Clamp(engineCount, 0, 4)).ToArray();
                if (flows.All(double.IsFinite)) Put(extra, "fft", flows.Sum(), 0);
            }
            PutList(extra, "egt", engineCount, en.Egt1, en.Egt2, en.Egt3, en.Egt4);
            PutList(extra, "oil", engineCount, en.OilTemp1, en.OilTemp2, en.OilTemp3, en.OilTemp4);
        }
        if (_extra is { } x)
        {
            // A negative fuel weight is left out, while zero is kept; gross weight needs a
            // positive total.
            if (x.FuelPounds >= 0) Put(extra, "fq", x.FuelPounds, 0);
            if (x.TotalPounds > 0) Put(extra, "gw", x.TotalPounds, 0);
        }
        if (_load is { } ld)
        {
            // Capacity in pounds: 50 gallons at 6 pounds per gallon gives 300.
            if (ld.FuelCapacityGallons > 0 && ld.FuelPoundsPerGallon > 0)
                Put(extra, "fcap", ld.FuelCapacityGallons * ld.FuelPoundsPerGallon, 0);
            // Index and count are reported only together, and only when the aircraft has at least
            // one flap position.
            if (ld.FlapsPositions >= 1)
            {
                Put(extra, "flpi", ld.FlapsIndex, 0);
                Put(extra, "flpn", ld.FlapsPositions, 0);
            }
        }
        if (_environment is { } env)
        {
            Put(extra, "oat", env.Temperature);
            Put(extra, "tat", env.TotalTemperature);
            Put(extra, "qfe", env.Pressure, 0);
            Put(extra, "qnh", env.SeaLevelPressure, 0);
            Put(extra, "ws", env.WindSpeed, 0);
            Put(extra, "wd", env.WindDirection, 0);
            Put(extra, "vis", env.Visibility, 0);
            PutSwitch(extra, "cld", env.InCloud);
            Put(extra, "prc", env.Precipitation, 0);
        }
        if (_dynamics is { } dy)
        {
            Put(extra, "g", dy.GForce, 2);
            // Both pitch values are stored with the sign reversed.
            Put(extra, "pit", -dy.Pitch);
            Put(extra, "tas", dy.TrueAirspeed, 0);
            Put(extra, "mach", dy.Mach, 3);
            Put(extra, "aoa", dy.AngleOfAttack);
            Put(extra, "slip", dy.Sideslip);
            PutSwitch(extra, "stall", dy.StallWarning);
            PutSwitch(extra, "ovs", dy.OverspeedWarning);
            Put(extra, "tdp", -dy.TouchdownPitch);
            Put(extra, "tdb", dy.TouchdownBank);
        }
        if (_nav is { } nav)
        {
            Put(extra, "xpdr", nav.Transponder, 0);
            Put(extra, "com1", nav.Com1, 3);
            Put(extra, "nav1", nav.Nav1, 3);
            Put(extra, "wpd", nav.WaypointDistance);
            Put(extra, "zt", nav.ZuluSeconds, 0);
            PutSwitch(extra, "crash", nav.Crash);
            PutSwitch(extra, "dis", nav.SimDisabled);
        }
        // Probes come after all group values, so the ContainsKey check in AddProbes keeps group
        // keys from being overwritten.
        AddProbes(extra, engineCount);
        if (_identity is { } id)
        {
            PutText(extra, "type", id.Type);
            PutText(extra, "model", id.Model);
            PutText(extra, "airl", id.Airline);
            PutText(extra, "fno", id.FlightNumber);
        }
        return extra.Count > 0 ? extra : null;
    }

    /// <summary>
    /// Trims the fixed-length marshalled string; a null or blank value leaves the key out.
    /// </summary>
    private static void PutText(Dictionary<string, object?> extra, string key, string? value)
    {
        var trimmed = value?.Trim();
        if (!string.IsNullOrEmpty(trimmed))
            extra[key] = trimmed;
    }

    /// <summary>
    /// Dispatches each reply by request id: probes, then groups, then Extra and Rating, which are
    /// only cached. The remaining request is the core telemetry one, and only that reply builds a
    /// new LatestSample, combining it with whatever optional replies are cached at that moment,
    /// which may come from earlier ticks.
    /// </summary>
    private void OnRecvSimobjectDataBytype(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
    {
        if (TryStoreProbe(data) || TryStoreGroup(data))
            return;

        if (data.dwRequestID == (uint)Request.Extra)
        {
            _extra = (ExtraStruct)data.dwData[0];
            return;
        }
        if (data.dwRequestID == (uint)Request.Rating)
        {
            _rating = (RatingStruct)data.dwData[0];
            return;
        }

        var raw = (TelemetryStruct)data.dwData[0];

        // Null when the engine count is zero or less. Otherwise true if any of the four combustion
        // flags is nonzero or any RPM is above 100; all combustion flags at 0 with Rpm1 at 150
        // gives true.
        bool? engineOn = raw.EngineCount <= 0
            ? null
            : raw.Engine1 != 0 || raw.Engine2 != 0 || raw.Engine3 != 0 || raw.Engine4 != 0
              || raw.Rpm1 > 100 || raw.Rpm2 > 100 || raw.Rpm3 > 100 || raw.Rpm4 > 100;

        // Rating minimums: airspeed and height must be at least 0, the simulation rate at least
        // 0.01, and bank uses double.MinValue, so any finite bank passes. The slew flag is null
        // when no rating reply is cached.
        LatestSample = new TelemetrySample(
            raw.Title,
            raw.Registration,
            raw.Latitude,
            raw.Longitude,
            raw.Altitude,
            raw.HeadingTrue,
            raw.GroundSpeed,
            raw.VerticalSpeed,
            engineOn,
            raw.OnGround != 0,
            TouchdownFpm(),
            FuelLb(),
            PayloadLb(),
            RatingValue(r => r.AirspeedKnots, 1, 0),
            RatingValue(r => r.BankDegrees, 1, double.MinValue),
            RatingValue(r => r.AboveGroundFeet, 0, 0),
            RatingValue(r => r.SimulationRate, 2, 0.01),
            _rating is { } rating ? rating.SlewActive != 0 : null,
            SafeExtra(raw.EngineCount));
    }

    /// <summary>
    /// A throw while building the dictionary gives a sample with null extras instead of losing the
    /// whole sample.
    /// </summary>
    private IReadOnlyDictionary<string, object?>? SafeExtra(int engineCount)
    {
        try
        {
            return BuildExtra(engineCount);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null when no rating reply is cached, or when the picked value is not finite or is below
    /// minimum; otherwise rounded to digits. A simulation rate of 0 against a minimum of 0.01 gives
    /// null.
    /// </summary>
    private double? RatingValue(Func<RatingStruct, double> pick, int digits, double minimum = double.MinValue)
    {
        if (_rating is not { } value)
            return null;

        var number = pick(value);
        return double.IsFinite(number) && number >= minimum ? Math.Round(number, digits) : null;
    }

    /// <summary>
    /// Converts feet per second to feet per minute: 3.5 ft/s gives 210. Zero or a negative value
    /// gives null.
    /// </summary>
    private double? TouchdownFpm()
    {
        if (_extra is not { } x || x.TouchdownFeetPerSecond <= 0)
            return null;

        return Math.Round(x.TouchdownFeetPerSecond * 60);
    }

    private double? FuelLb()
    {
        // A negative fuel weight gives null; zero gives 0.
        if (_extra is not { } x || x.FuelPounds < 0)
            return null;

        return Math.Round(x.FuelPounds);
    }

    /// <summary>
    /// Payload is total minus empty minus fuel, with negative fuel taken as 0 and the result
    /// floored at 0: 150000 − 90000 − 20000 gives 40000. Both weights must be positive.
    /// </summary>
    private double? PayloadLb()
    {
        if (_extra is not { } x || x.TotalPounds <= 0 || x.EmptyPounds <= 0)
            return null;

        return Math.Round(Math.Max(0, x.TotalPounds - x.EmptyPounds - Math.Max(0, x.FuelPounds)));
    }

    /// <summary>
    /// Resets every flag, cache, probe slot and the tick counter, so a later TryConnect registers
    /// everything afresh. Disposes the connection and raises Disconnected last.
    /// </summary>
    private void HandleDisconnect()
    {
        IsConnected = false;
        LatestSample = null;
        _extra = null;
        _extraRegistered = false;
        _rating = null;
        _ratingRegistered = false;
        _config = null; _engines = null; _environment = null; _dynamics = null; _nav = null; _identity = null; _load = null;
        _configRegistered = _enginesRegistered = _environmentRegistered = _dynamicsRegistered = _navRegistered = _identityRegistered = _loadRegistered = false;
        Array.Clear(_probeRegistered);
        Array.Clear(_probeSeenAt);
        _probeTick = 0;
        _simConnect?.Dispose();
        _simConnect = null;
        Disconnected?.Invoke();
    }

    /// <summary>
    /// Releases the connection only; cached values, flags and LatestSample stay as they are, and
    /// Disconnected is not raised.
    /// </summary>
    public void Dispose()
    {
        _simConnect?.Dispose();
        _simConnect = null;
    }

    /// <summary>
    /// Ids 0–9 by declaration order for the core, Extra, Rating and group requests. Probe request
    /// ids are ProbeBase + i cast to this type.
    /// </summary>
    private enum Request
    {
        Telemetry,
        Extra,
        Rating,
        Config,
        Engines,
        Environment,
        Dynamics,
        Nav,
        Identity,
        Load,
    }

    /// <summary>
    /// Used in pairs with the Request member of the same name; probe definitions are ProbeBase + i
    /// cast to this type.
    /// </summary>
    private enum Definition
    {
        Telemetry,
        Extra,
        Rating,
        Config,
        Engines,
        Environment,
        Dynamics,
        Nav,
        Identity,
        Load,
    }

    /// <summary>
    /// Sequential layout with Pack = 1 lays the fields out in the order and size of the registered
    /// variables with no padding; the order must match the AddToDataDefinition calls in TryConnect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TelemetryStruct
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Registration;

        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double HeadingTrue;
        public double GroundSpeed;
        public double VerticalSpeed;
        public int OnGround;
        public int EngineCount;
        public int Engine1;
        public int Engine2;
        public int Engine3;
        public int Engine4;
        public double Rpm1;
        public double Rpm2;
        public double Rpm3;
        public double Rpm4;
    }

    /// <summary>
    /// Matches the four variables of RegisterExtra in order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct ExtraStruct
    {
        public double TouchdownFeetPerSecond;
        public double FuelPounds;
        public double TotalPounds;
        public double EmptyPounds;
    }

    /// <summary>
    /// Ten doubles matching ConfigVars in order; RegisterGroup checks only the count, not the
    /// names.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct ConfigStruct { public double Flaps, Gear, Spoilers, ParkingBrake, LandingLight, StrobeLight, NavLight, BeaconLight, Autopilot, Trim; }

    /// <summary>
    /// Twenty doubles, four per engine variable, in the same name-major order as EngineVars.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct EnginesStruct
    {
        public double Throttle1, Throttle2, Throttle3, Throttle4;
        public double N11, N12, N13, N14;
        public double FuelFlow1, FuelFlow2, FuelFlow3, FuelFlow4;
        public double Egt1, Egt2, Egt3, Egt4;
        public double OilTemp1, OilTemp2, OilTemp3, OilTemp4;
    }

    /// <summary>
    /// Nine doubles matching EnvironmentVars in order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct EnvironmentStruct { public double Temperature, TotalTemperature, Pressure, SeaLevelPressure, WindSpeed, WindDirection, Visibility, InCloud, Precipitation; }

    /// <summary>
    /// Ten doubles matching DynamicsVars in order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct DynamicsStruct
    {
        public double GForce, Pitch, TrueAirspeed, Mach, AngleOfAttack, Sideslip;
        public double StallWarning, OverspeedWarning, TouchdownPitch, TouchdownBank;
    }

    /// <summary>
    /// Seven doubles matching NavVars in order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct NavStruct { public double Transponder, Com1, Nav1, WaypointDistance, ZuluSeconds, Crash, SimDisabled; }

    /// <summary>
    /// Four 32-character strings matching the STRING32 identity variables in RegisterMore.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct IdentityStruct
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Type;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Model;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Airline;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FlightNumber;
    }

    /// <summary>
    /// Four doubles matching LoadVars in order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct LoadStruct { public double FuelCapacityGallons, FuelPoundsPerGallon, FlapsIndex, FlapsPositions; }

    /// <summary>
    /// Four doubles then one int, matching RegisterRating's FLOAT64 and INT32 registrations.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct RatingStruct
    {
        public double AirspeedKnots;
        public double BankDegrees;
        public double AboveGroundFeet;
        public double SimulationRate;
        public int SlewActive;
    }

    /// <summary>
    /// Single double used by every probe definition.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct ProbeStruct { public double Value; }
}

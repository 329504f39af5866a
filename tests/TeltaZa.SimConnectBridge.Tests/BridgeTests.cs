/*
 * Tests the bridge end to end against the file-backed SimConnect stub. Simulate writes an edited
 * copy of the build output's simvars.txt to a temp file, and SIMCONNECT_SIMVARS points to that
 * file. Read drives a SimConnectService in-process through a HiddenMessageWindow and two request
 * ticks, then returns the latest sample. RunProgram starts the built exe under mono and reads its
 * JSON lines through NextLine and ConnectedLine. Every test uses the same file path, and the file
 * is deleted after each test, so the assembly attribute keeps tests from running in parallel.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeltaZa.SimConnectBridge.Tests;

// Each test runs the bridge on stubs/SimConnect, whose simulator is the file that SIMCONNECT_SIMVARS names.
public sealed class BridgeTests : IDisposable
{
    /// <summary>
    /// Static, so one path serves every test of a run, and the GUID keeps it apart from other files
    /// in the temp folder.
    /// </summary>
    private static readonly string Simvars = Path.Combine(Path.GetTempPath(), $"simvars-{Guid.NewGuid():N}.txt");

    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test; a program started
    /// by RunProgram inherits the variable.
    /// </summary>
    public BridgeTests() => Environment.SetEnvironmentVariable("SIMCONNECT_SIMVARS", Simvars);

    /// <summary>
    /// Because of this, a test that doesn't call Simulate starts with no simulator; File.Delete
    /// doesn't throw when the quit test has already removed the file.
    /// </summary>
    public void Dispose() => File.Delete(Simvars);

    [Fact]
    public void Start_PrintsTheAircraftAsAJsonLine()
    {
        Simulate();
        RunProgram(program => Assert.StartsWith("{\"connected\":true,\"data\":{\"aircraftTitle\":\"Cessna Skyhawk G1000\",\"registration\":\"N172SP\"",
            ConnectedLine(program)));
    }

    [Fact]
    public void NoSimulator_PrintsNotConnectedAndConnectsWhenOneStarts()
    {
        RunProgram(program =>
        {
            Assert.Equal("{\"connected\":false}", NextLine(program));
            Assert.Equal("{\"connected\":false}", NextLine(program));
            Simulate();
            Assert.Contains("\"registration\":\"N172SP\"", ConnectedLine(program));
        });
    }

    [Fact]
    public void CoreTelemetry_ReadsTheAircraftsState()
    {
        // Engine 1 is off by both combustion and RPM, yet engine 2's RPM of 150 makes
        // EnginesRunning true; the other expected values come from the baseline file.
        var sample = Read("NUMBER OF ENGINES=2", "GENERAL ENG COMBUSTION:1=0", "GENERAL ENG RPM:1=0", "GENERAL ENG RPM:2=150", "SIM ON GROUND=1");
        Assert.Equal(("Cessna Skyhawk G1000", "N172SP", 47.4647, -122.3081, 3500d, 270.5, 105d, -250d, (bool?)true, (bool?)true),
            (sample.AircraftTitle, sample.Registration, sample.Latitude, sample.Longitude, sample.Altitude, sample.HeadingTrue,
                sample.GroundSpeed, sample.VerticalSpeed, sample.OnGround, sample.EnginesRunning));
    }

    [Fact]
    public void EnginesRunning_IsNullWithNoEnginesAndNeedsCombustionOrRpmOver100()
    {
        Assert.Null(Read("NUMBER OF ENGINES=0").EnginesRunning);
        // An RPM of exactly 100 with no combustion gives false, so RPM has to be above 100.
        Assert.False(Read("GENERAL ENG COMBUSTION:1=0", "GENERAL ENG RPM:1=100").EnginesRunning);
        Assert.True(Read("GENERAL ENG RPM:1=0").EnginesRunning);
    }

    [Fact]
    public void ExtendedValues_AreReadAndRounded()
    {
        // A touchdown velocity of 2.5 gives 150, a factor of 60, and a bank of -5.04 rounds to -5.
        var sample = Read("PLANE TOUCHDOWN NORMAL VELOCITY=2.5", "PLANE BANK DEGREES=-5.04");
        Assert.Equal(((double?)150, (double?)318, (double?)352, (double?)110, (double?)-5, (double?)3100, (double?)1, (bool?)false),
            (sample.TouchdownRateFpm, sample.FuelLb, sample.PayloadLb, sample.AirspeedKt, sample.BankDeg, sample.AglFt, sample.SimRate, sample.Slew));
    }

    [Fact]
    public void ExtendedValues_BelowTheirFloorAreNullAndPayloadNeverNegative()
    {
        // An empty weight of 2100 gives a payload of 0 rather than a negative number.
        var sample = Read("PLANE TOUCHDOWN NORMAL VELOCITY=0", "AIRSPEED INDICATED=-1", "PLANE ALT ABOVE GROUND=NaN", "SIMULATION RATE=0", "EMPTY WEIGHT=2100");
        Assert.Equal(((double?)null, (double?)null, (double?)null, (double?)null, (double?)0, (double?)-5),
            (sample.TouchdownRateFpm, sample.AirspeedKt, sample.AglFt, sample.SimRate, sample.PayloadLb, sample.BankDeg));
    }

    [Fact]
    public void ExtraReadings_ComeGroupByGroup()
    {
        // The stub's ReadVariables trims each value, so the padded airline already reaches the
        // bridge as Alaska.
        var extra = Read("NUMBER OF ENGINES=2", "ENG FUEL FLOW PPH:2=47.7", "ATC AIRLINE=  Alaska ").Extra!;
        Assert.Equal(true, extra["gear"]);
        Assert.Equal(new[] { 75d, 0d }, extra["thr"]);
        Assert.Equal(100d, extra["fft"]);
        Assert.Equal(336d, extra["fcap"]);
        Assert.Equal(4d, extra["flpn"]);
        Assert.Equal(8.2, extra["oat"]);
        Assert.Equal((2.5, 4.2), (extra["pit"], extra["tdp"]));
        Assert.Equal(118.3, extra["com1"]);
        Assert.Equal("Alaska", extra["airl"]);
        Assert.False(extra.ContainsKey("fno"));
    }

    [Fact]
    public void ExtraReadings_LeaveOutAMissingGroupAndValuesThatAreNotNumbers()
    {
        // Removed names are absent when the bridge connects, so the stub's AddToDataDefinition
        // throws for them.
        var sample = Read("NUMBER OF ENGINES=2", "LIGHT NAV", "EMPTY WEIGHT", "AMBIENT TEMPERATURE=NaN", "GENERAL ENG EXHAUST GAS TEMPERATURE:2=NaN");
        var extra = sample.Extra!;
        Assert.False(extra.ContainsKey("gear"));
        Assert.False(extra.ContainsKey("oat"));
        Assert.Equal(9.6, extra["tat"]);
        Assert.False(extra.ContainsKey("egt"));
        Assert.Equal(new[] { 85d, 0d }, extra["oil"]);
        Assert.Equal(((double?)null, (double?)110), (sample.PayloadLb, sample.AirspeedKt));
    }

    [Fact]
    public void Probes_AreReadOneByOne()
    {
        var extra = Read().Extra!;
        Assert.Equal((3480d, true, 1.102, 3500d), (extra["alti"], extra["apfd"], extra["amd"], extra["cabalt"]));
        Assert.Equal(new[] { 2300d }, extra["rpm"]);
    }

    [Fact]
    public void Probes_TakeTheFirstNameWithAValueAndListOnlyWhenEveryEngineHasOne()
    {
        // With GENERAL ENG RPM:1 at 2250 the result is still 2300, taken from another name; only
        // once RECIP ENG ENGINE RPM:1 is NaN does 2250 win.
        Assert.Equal(new[] { 2300d }, Read("GENERAL ENG RPM:1=2250").Extra!["rpm"]);
        Assert.Equal(new[] { 2250d }, Read("RECIP ENG ENGINE RPM:1=NaN", "GENERAL ENG RPM:1=2250").Extra!["rpm"]);
        Assert.Equal(3400d, Read("PRESSURIZATION CABIN ALTITUDE").Extra!["cabalt"]);

        // With two engines and engine 2's N2 at NaN, n2 is dropped, while rpm still lists both
        // engines.
        var extra = Read("NUMBER OF ENGINES=2", "TURB ENG N2:2=NaN").Extra!;
        Assert.False(extra.ContainsKey("n2"));
        Assert.Equal(new[] { 2300d, 0d }, extra["rpm"]);
    }

    [Fact]
    public void SimulatorQuits_PrintsNotConnectedAtOnceAndReconnects()
    {
        Simulate();
        RunProgram(program =>
        {
            ConnectedLine(program);
            // With the file gone, the stub answers the next request with OnRecvQuit instead of
            // data.
            File.Delete(Simvars);
            var sinceLastLine = Stopwatch.StartNew();
            // The stopwatch restarts after every other line, so it times only the wait for the
            // not-connected line.
            while (NextLine(program) != "{\"connected\":false}")
                sinceLastLine.Restart();
            Assert.True(sinceLastLine.ElapsedMilliseconds < 500, "the quit waited for the next tick");
            Simulate("TITLE=Piper Cub");
            Assert.Contains("\"aircraftTitle\":\"Piper Cub\"", ConnectedLine(program));
        });
    }

    // The sample simulator of stubs/SimConnect; a change "NAME=value" sets a variable, "NAME" alone removes it.
    private static void Simulate(params string[] changes)
    {
        // Each call starts again from the baseline, not from the previous state of the temp file.
        var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "simvars.txt")).ToList();
        foreach (var change in changes)
        {
            // Matching on NAME= removes only that exact variable, not longer names that start with
            // it; a change without = then adds nothing.
            lines.RemoveAll(line => line.StartsWith(change.Split('=')[0] + "="));
            if (change.Contains("="))
                lines.Add(change);
        }

        File.WriteAllLines(Simvars, lines);
    }

    private static TelemetrySample Read(params string[] changes)
    {
        Simulate(changes);
        using var bridge = new SimConnectService();
        using var window = new HiddenMessageWindow(bridge);
        Assert.True(bridge.TryConnect(window.Handle));
        // Two ticks, as the groups' answers come after the telemetry that builds the sample.
        for (var tick = 0; tick < 2; tick++)
        {
            bridge.RequestUpdate();
            // DoEvents dispatches the window messages that the stub's Post queued.
            Application.DoEvents();
        }

        return bridge.LatestSample!;
    }

    // The built program, started as the README says.
    private static void RunProgram(Action<Process> check)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "TeltaZa.SimConnectBridge.exe");
        // UseShellExecute must be false for standard output to be redirected.
        using var program = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        try
        {
            check(program);
        }
        finally
        {
            // A program still running is killed, also when the check throws, so it can't go on
            // reading the shared file in the next test.
            if (!program.HasExited)
                program.Kill();
        }
    }

    private static string NextLine(Process program)
    {
        var line = program.StandardOutput.ReadLineAsync();
        // Wait returns false after 15 s, which fails the test instead of blocking; at the end of
        // output the line is null.
        Assert.True(line.Wait(15000), "the program printed no line in 15 s");
        return line.Result;
    }

    /// <summary>
    /// Range is lazy and First stops at the first match, so at most five lines are read, skipping
    /// not-connected lines; if none of the five matches, First throws.
    /// </summary>
    private static string ConnectedLine(Process program) =>
        Enumerable.Range(0, 5).Select(_ => NextLine(program)).First(line => line.StartsWith("{\"connected\":true"));
}

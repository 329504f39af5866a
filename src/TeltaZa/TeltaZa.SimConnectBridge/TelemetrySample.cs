/*
 * Immutable record for one telemetry snapshot; nullable members let values stay unset, and Extra
 * holds further named values, defaulting to null.
 */
namespace TeltaZa.SimConnectBridge;

public record TelemetrySample(
    string AircraftTitle,
    string Registration,
    double Latitude,
    double Longitude,
    double Altitude,
    double HeadingTrue,
    double GroundSpeed,
    double VerticalSpeed,
    bool? EnginesRunning,
    bool? OnGround,
    double? TouchdownRateFpm,
    double? FuelLb,
    double? PayloadLb,
    double? AirspeedKt,
    double? BankDeg,
    double? AglFt,
    double? SimRate,
    bool? Slew,
    IReadOnlyDictionary<string, object?>? Extra = null);

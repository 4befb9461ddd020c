/*
 * Each test calls one static entry point and checks only its result, its out reason or the
 * exception it throws, so the tests share no state and run in any order.
 */
using msfs_connector;

/// <summary>
/// Rules the jobs rest on: option parsing, the facility layout admission and the redaction of
/// exception messages in the reconnect diagnostics.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// The control port defaults to the UDP port plus one (55001 gives 55002), but one below it at
    /// 65535, where 65536 would be out of range; an explicit --control-port always wins.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--port", "55001" }, 55002)]
    [InlineData(new[] { "--port", "65535" }, 65534)]
    [InlineData(new[] { "--port", "55001", "--control-port", "56000" }, 56000)]
    public void TheControlPortDefaultsBesideTheUdpPort(string[] args, int controlPort)
    {
        Assert.Equal(controlPort, ConnectorOptions.Parse(args).ControlPort);
    }

    /// <summary>
    /// Refused cases: a control port equal to the UDP port, a non-numeric port, a zero rate, an
    /// upper-case option name, and an option with no value. ThrowsAny also accepts subclasses such
    /// as ArgumentOutOfRangeException.
    /// </summary>
    [Theory]
    [InlineData("--port", "55001", "--control-port", "55001")]
    [InlineData("--port", "55001", "--control-port", "none")]
    [InlineData("--hz", "0")]
    [InlineData("--HOST", "127.0.0.1")]
    [InlineData("--host")]
    public void InvalidOptionsAreRefused(params string[] args)
    {
        Assert.ThrowsAny<ArgumentException>(() => ConnectorOptions.Parse(args));
    }

    [Fact]
    public void TheLayoutFollowsTheOpenIdentity()
    {
        // Sets only the name and the second and sixth numbers; every other numeric argument is
        // zero.
        Dictionary<string, object?> Open(string name, uint app, uint sdk) =>
            FacilityRuntimeIdentity.OpenIdentity(name, app, 0, 0, 0, sdk, 0, 0, 0);
        Assert.Same(FacilityLayout.Msfs2024, FacilityLayout.Select(Open("SunRise", 12, 12), out var reason));
        Assert.Equal("simulator_open_identity_matched", reason);
        Assert.Same(FacilityLayout.Msfs2020, FacilityLayout.Select(Open("KittyHawk", 11, 11), out _));
        // A mismatched 11/12 pair yields no layout rather than either one.
        Assert.Null(FacilityLayout.Select(Open("KittyHawk", 11, 12), out reason));
        Assert.Equal("simulator_open_identity_inconsistent", reason);
        Assert.Null(FacilityLayout.Select(Open("Other", 12, 12), out reason));
        Assert.Equal("simulator_open_identity_unrecognized", reason);
        Assert.Null(FacilityLayout.Select(new() { ["status"] = "unavailable" }, out reason));
        Assert.Equal("simulator_open_identity_unavailable", reason);
    }

    [Fact]
    public void AnAuthorizationHeaderLosesItsBearerToken()
    {
        // The token after "Bearer" must vanish while the text before the header stays intact.
        var message = MsfsReconnectDiagnostics.SanitizeExceptionMessage("request failed: Authorization: Bearer abc123.def");
        Assert.DoesNotContain("abc123", message);
        Assert.StartsWith("request failed: [SECRET]", message);
    }
}

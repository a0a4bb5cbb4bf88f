/*
 * Tests the named-pipe protocol in two parts. PipeProtocol.Validate refuses a request whose
 * version, fields or field formats don't fit its command, throwing InvalidOperationException with
 * a code as the message. NamedPipeServiceClient frames each message as a 4-byte little-endian body
 * length followed by that many bytes of UTF-8 JSON, and reading refuses any bad frame with
 * ipc_message_invalid.
 */
using System.Buffers.Binary;
using System.Text;
using BrireLio.Core;

namespace BrireLio.Tests;

public class PipeProtocolTests
{
    /// <summary>
    /// A 32-character activation code that Validate accepts.
    /// </summary>
    private const string Token = "abcdefghijklmnopqrstuvwxyz012345";

    /// <summary>
    /// Each field belongs to particular commands, so both a missing required value and a value sent
    /// with the wrong command fail. Activation codes of 5 and of 257 characters fail. Route keys
    /// fail when empty, when they contain a slash, or at 129 characters. Promo codes of 19
    /// characters fail with the prefix ABC or when they contain the digit 1, and any code fails at
    /// 17 characters.
    /// </summary>
    public static TheoryData<PipeRequest, string> Refused => new()
    {
        { new(2, PipeCommandKind.GetState), "ipc_version_unsupported" },
        { new(1, PipeCommandKind.Activate, "short"), "activation_code_invalid" },
        { new(1, PipeCommandKind.Activate, new string('a', 257)), "activation_code_invalid" },
        { new(1, PipeCommandKind.Connect, Token), "activation_code_not_allowed" },
        { new(1, PipeCommandKind.SetRouteMode, RouteKey: ""), "route_key_invalid" },
        { new(1, PipeCommandKind.SetRouteMode, RouteKey: "route/1"), "route_key_invalid" },
        { new(1, PipeCommandKind.SetRouteMode, RouteKey: new string('r', 129)), "route_key_invalid" },
        { new(1, PipeCommandKind.Connect, RouteKey: "auto"), "route_key_not_allowed" },
        { new(1, PipeCommandKind.SetKillSwitch), "kill_switch_value_required" },
        { new(1, PipeCommandKind.SetAutoStart, KillSwitchEnabled: true), "kill_switch_value_not_allowed" },
        { new(1, PipeCommandKind.SetAutoStart), "auto_start_value_required" },
        { new(1, PipeCommandKind.SetKillSwitch, KillSwitchEnabled: true, AutoStartEnabled: false), "auto_start_value_not_allowed" },
        { new(1, PipeCommandKind.RedeemPromo), "promo_code_invalid" },
        { new(1, PipeCommandKind.RedeemPromo, PromoCode: "ABC23456789ABCDEFGH"), "promo_code_invalid" },
        { new(1, PipeCommandKind.RedeemPromo, PromoCode: "MIR23456789ABCDEFG1"), "promo_code_invalid" },
        { new(1, PipeCommandKind.RedeemPromo, PromoCode: "MIR23456789ABCDEF"), "promo_code_invalid" },
        { new(1, PipeCommandKind.Refresh, PromoCode: "MIR23456789ABCDEFGH"), "promo_code_not_allowed" },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void ValidateRefusesStrayOrMalformedFields(PipeRequest request, string code) =>
        Assert.Equal(code, Assert.Throws<InvalidOperationException>(() => PipeProtocol.Validate(request)).Message);

    [Fact]
    public void ValidateAcceptsWellFormedRequests()
    {
        PipeProtocol.Validate(new(1, PipeCommandKind.Activate, Token));
        // Route keys may mix letters, digits, dashes, underscores and dots; once normalised, the
        // promo code below reads MIR23456789ABCDEFGH.
        PipeProtocol.Validate(new(1, PipeCommandKind.SetRouteMode, RouteKey: "route-A_1.x"));
        PipeProtocol.Validate(new(1, PipeCommandKind.SetKillSwitch, KillSwitchEnabled: false));
        PipeProtocol.Validate(new(1, PipeCommandKind.SetAutoStart, AutoStartEnabled: true));
        // Case, spaces and dashes are normalised away.
        PipeProtocol.Validate(new(1, PipeCommandKind.RedeemPromo, PromoCode: " mir-2345 6789-abcd efgh "));
    }

    [Fact]
    public async Task FramingRoundTripsARequest()
    {
        var request = new PipeRequest(1, PipeCommandKind.SetRouteMode, RouteKey: "route-a");
        using var stream = new MemoryStream();
        await NamedPipeServiceClient.WriteMessageAsync(stream, request, CancellationToken.None);
        // The body starts after the 4-byte prefix and the prefix holds its length; the command is
        // written by name, not by number.
        var body = Encoding.UTF8.GetString(stream.ToArray(), 4, (int)stream.Length - 4);
        Assert.Equal(stream.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(stream.ToArray()));
        Assert.Contains("\"command\":\"SetRouteMode\"", body);
        // After rewinding, reading gives back a record equal field by field to the one written.
        stream.Position = 0;
        Assert.Equal(request, await NamedPipeServiceClient.ReadMessageAsync<PipeRequest>(stream, CancellationToken.None));
    }

    /// <summary>
    /// The cases are a length one over the maximum, a zero length, a stated length of 10 with only
    /// 2 body bytes present, and a complete frame whose JSON is null; all give the same code.
    /// </summary>
    [Theory]
    [InlineData(PipeProtocol.MaximumMessageBytes + 1, "")]
    [InlineData(0, "")]
    [InlineData(10, "{}")]
    [InlineData(4, "null")]
    public async Task ReadRefusesBadFrames(int length, string body)
    {
        // The frame is a prefix holding the stated length followed by the actual body, which need
        // not match that length.
        var frame = new byte[4 + Encoding.UTF8.GetByteCount(body)];
        BinaryPrimitives.WriteInt32LittleEndian(frame, length);
        Encoding.UTF8.GetBytes(body, frame.AsSpan(4));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            NamedPipeServiceClient.ReadMessageAsync<PipeRequest>(new MemoryStream(frame), CancellationToken.None));
        Assert.Equal("ipc_message_invalid", error.Message);
    }
}

using System.Text;
using System.Text.Json.Nodes;
using Calmevel.Core;
using Calmevel.Core.Config;

namespace Calmevel.Tests;

public class ShareLinkTests
{
    const string Id = "11111111-2222-3333-4444-555555555555";

    static ParsedServer One(string text)
    {
        var (servers, errors) = ServerParser.ParseServers(text);
        Assert.Empty(errors);
        return Assert.Single(servers);
    }

    static string? S(JsonNode? node) => node?.GetValue<string>();
    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void VlessRealityBecomesAVnextOutbound()
    {
        var s = One($"vless://{Id}@example.com:443?type=tcp&security=reality&sni=www.microsoft.com&pbk=KEY&sid=ab12&flow=xtls-rprx-vision#%F0%9F%87%A9%F0%9F%87%AA%20Frankfurt");
        var vnext = s.Outbound["settings"]!["vnext"]![0]!;
        Assert.Equal(("vless", "🇩🇪 Frankfurt", "example.com", 443), (S(s.Outbound["protocol"]), s.Name, S(vnext["address"]), (int)vnext["port"]!));
        Assert.Equal(Id, S(vnext["users"]![0]!["id"]));
        Assert.Equal("xtls-rprx-vision", S(vnext["users"]![0]!["flow"]));
        Assert.Equal("KEY", S(s.Outbound["streamSettings"]!["realitySettings"]!["publicKey"]));
        Assert.Equal(("vless", "reality"), (s.Transport, s.Security));
        Assert.Null(s.Outbound["streamSettings"]!["network"]);
    }

    [Fact]
    public void VmessReadsBothForms()
    {
        var json = B64($$"""{"v":"2","ps":"vm","add":"vm.example.com","port":"8443","id":"{{Id}}","net":"ws","host":"cdn.example.com","path":"/ws","tls":"tls","sni":"vm.example.com"}""");
        var b = One("vmess://" + json);
        var stream = b.Outbound["streamSettings"]!;
        Assert.Equal(("vm", "ws", "tls", 8443), (b.Name, b.Transport, b.Security, b.Port));
        Assert.Equal(("/ws", "cdn.example.com"), (S(stream["wsSettings"]!["path"]), S(stream["wsSettings"]!["host"])));
        Assert.Equal("vm.example.com", S(stream["tlsSettings"]!["serverName"]));

        Assert.Equal("vm", One("vmess://" + json + "#@example_channel").Name);
        Assert.False(ShareLinkEdit.Supports("vmess://" + json + "#@example_channel"));

        var u = One($"vmess://{Id}@1.2.3.4:10086?type=grpc&serviceName=svc&mode=multi#g");
        Assert.Equal("svc", S(u.Outbound["streamSettings"]!["grpcSettings"]!["serviceName"]));
        Assert.True((bool)u.Outbound["streamSettings"]!["grpcSettings"]!["multiMode"]!);
        Assert.Equal(Id, S(u.Outbound["settings"]!["vnext"]![0]!["users"]![0]!["id"]));
    }

    [Fact]
    public void TrojanDefaultsToTlsAndWarnsThatAllowInsecureIsGoneButReadsThePin()
    {
        var s = One("trojan://secret@trojan.example.com:443?sni=t.example.com&allowInsecure=1&pcs=AB:cd:01#t");
        var tls = s.Outbound["streamSettings"]!["tlsSettings"]!;
        Assert.Equal("secret", S(s.Outbound["settings"]!["servers"]![0]!["password"]));
        Assert.Equal("tls", s.Security);
        Assert.Equal(("t.example.com", "ABcd01"), (S(tls["serverName"]), S(tls["pinnedPeerCertSha256"])));
        Assert.Null(tls["allowInsecure"]);
        Assert.Contains("certificate check", s.Warning);

        var hy = One("hysteria2://pw@hy.example.com:443?insecure=1&pinSHA256=ef01#h");
        Assert.Equal("ef01", S(hy.Outbound["streamSettings"]!["tlsSettings"]!["pinnedPeerCertSha256"]));
        Assert.NotNull(hy.Warning);
        Assert.Null(One("trojan://secret@trojan.example.com:443#t").Warning);
    }

    [Theory]
    [InlineData("ss://{0}@ss.example.com:8388#s", "aes-256-gcm", "pass", "ss.example.com")]
    [InlineData("ss://2022-blake3-aes-128-gcm:a2V5%3D@1.2.3.4:443", "2022-blake3-aes-128-gcm", "a2V5=", "1.2.3.4")]
    [InlineData("ss://{1}#old", "chacha20-ietf-poly1305", "pw", "5.6.7.8")]
    public void ShadowsocksReadsBase64PlainAndLegacyUserParts(string link, string method, string password, string host)
    {
        var s = One(string.Format(link, B64("aes-256-gcm:pass"), B64("chacha20-ietf-poly1305:pw@5.6.7.8:8000")));
        var server = s.Outbound["settings"]!["servers"]![0]!;
        Assert.Equal((method, password, host), (S(server["method"]), S(server["password"]), S(server["address"])));
    }

    [Fact]
    public void Hysteria2UsesXraysHysteriaTransportAndSalamander()
    {
        var s = One("hy2://pass@hy.example.com?sni=hy.example.com&obfs=salamander&obfs-password=xyz#h");
        var stream = s.Outbound["streamSettings"]!;
        Assert.Equal(("hysteria", 443, "hysteria2"), (S(s.Outbound["protocol"]), s.Port, s.ProtocolName));
        Assert.Equal(("hysteria", "pass"), (S(stream["network"]), S(stream["hysteriaSettings"]!["auth"])));
        Assert.Equal("salamander", S(stream["finalmask"]!["udp"]![0]!["type"]));
        Assert.Equal("h3", S(stream["tlsSettings"]!["alpn"]![0]));
    }

    [Fact]
    public void SocksAndHttpCarryTheirUser()
    {
        var socks = One($"socks5://{B64("user:pass")}@127.0.0.1:1080");
        Assert.Equal(("socks", "user", "pass"), (S(socks.Outbound["protocol"]),
            S(socks.Outbound["settings"]!["servers"]![0]!["users"]![0]!["user"]), S(socks.Outbound["settings"]!["servers"]![0]!["users"]![0]!["pass"])));
        var http = One("https://u:p@proxy.example.com:3128#h");
        Assert.Equal(("http", "tls"), (S(http.Outbound["protocol"]), http.Security));
    }

    [Fact]
    public void WireGuardLinkAndConfig()
    {
        var link = One("wg://PRIV@wg.example.com:51820?publickey=PUB&address=10.0.0.2/32,fd00::2/128&mtu=1280&reserved=1,2,3#wg");
        var settings = link.Outbound["settings"]!;
        Assert.Equal(("PRIV", "PUB", "wg.example.com:51820"), (S(settings["secretKey"]), S(settings["peers"]![0]!["publicKey"]), S(settings["peers"]![0]!["endpoint"])));
        Assert.Equal(2, settings["address"]!.AsArray().Count);
        Assert.Equal(3, (int)settings["reserved"]![2]!);
        Assert.Null(One("wireguard://PRIV@wg.example.com:51820?publickey=PUB").Outbound["settings"]!["address"]);

        var conf = One("[Interface]\nPrivateKey = PRIV\nAddress = 10.8.0.2/32\nMTU = 1420\n\n[Peer]\nPublicKey = PUB\nEndpoint = [2001:db8::1]:51820\n");
        Assert.Equal(("wireguard", "2001:db8::1", 51820, 1420), (conf.ProtocolName, conf.Host, conf.Port, (int)conf.Outbound["settings"]!["mtu"]!));
    }

    [Fact]
    public void SubscriptionAndMixedPaste()
    {
        var sub = B64($"vless://{Id}@a.example.com:443#a\ntrojan://pw@b.example.com:443#b\nss://{B64("aes-128-gcm:x")}@c.example.com:8388#c");
        Assert.Equal(["a", "b", "c"], ServerParser.ParseServers(sub).Servers.Select(s => s.Name));

        var (servers, errors) = ServerParser.ParseServers($"vless://{Id}@a.example.com:443#a\nvless://@nouser.example.com:443\ntrojan://pw@b.example.com:443#b");
        Assert.Equal(2, servers.Count);
        Assert.Contains("user id", Assert.Single(errors));

        var json = One("""
            { // exported from Xray
              "outbounds": [ { "protocol": "trojan", "settings": { "servers": [ { "address": "j.example.com", "port": 443, "password": "pw", }, ] } }, /* direct */ ], }
            """);
        Assert.Equal(("j.example.com", 443), (json.Host, json.Port));
    }

    [Theory]
    [InlineData("ssr://abc", "ShadowsocksR")]
    [InlineData("tuic://a@b:1", "TUIC")]
    [InlineData("vless://" + Id + "@h.example.com:99999", "valid port")]
    [InlineData("trojan://pw@:443", "server address")]
    [InlineData("vless://@h.example.com:443", "user id")]
    [InlineData("vmess://!!notbase64", "base64")]
    [InlineData("vless://" + Id + "@h.example.com:443?security=reality", "public key")]
    [InlineData("vless://" + Id + "@h.example.com:443?type=quic", "transport")]
    [InlineData("hello there", "Not a link")]
    [InlineData("ss://YWVzLTI1Ni1jZmI6cHc@ss.example.com:8388", "method “aes-256-cfb”")]
    [InlineData("https://sub.example.com:2096/sub/abc", "web address")]
    [InlineData("https://sub.example.com/sub/abc", "web address")]
    [InlineData("""{ "protocol": "trojan", "tag": 5 }""", "cannot be converted")]
    public void RefusalsSayWhy(string text, string reason)
    {
        var (servers, errors) = ServerParser.ParseServers(text);
        Assert.Empty(servers);
        Assert.Contains(reason, Assert.Single(errors));
    }

    [Fact]
    public void EditedTlsOptionsReachTheSavedServersOutbound()
    {
        using var dir = new TempDir();
        var store = new ServerStore(dir.File("servers.json"));
        store.Add($"vless://{Id}@ws.example.com:443?type=ws&path=%2Fws&security=tls&sni=front.example.com#w");
        var server = store.Servers[0];
        Assert.True(ShareLinkEdit.Supports(server.Stored.Url));

        var (headers, error) = ShareLinkEdit.ParseHeaderLines("X-Token: a b\r\nX-Skip: 1");
        Assert.Null(error);
        store.UpdateLink(server.Id, ShareLinkEdit.Apply(server.Stored.Url, "real.example.com", headers));

        var saved = new ServerStore(dir.File("servers.json")).Servers[0];
        var stream = saved.Parsed.Outbound["streamSettings"]!;
        Assert.Equal("real.example.com", S(stream["tlsSettings"]!["verifyPeerCertByName"]));
        Assert.Equal("a b", S(stream["wsSettings"]!["headers"]!["X-Token"]));
        Assert.Equal(("w", "/ws"), (saved.Stored.Name, S(stream["wsSettings"]!["path"])));
        Assert.Equal("real.example.com", ShareLinkEdit.Read(saved.Stored.Url).VerifyCertAs);
    }
}

/*
 * Checks VlessLink parsing. A reality link yields its user id, host, port, security, SNI, public
 * key and percent-decoded remark, with encryption defaulting to none. A link lacking a user id, or
 * using another scheme, makes TryParse return false.
 */
using System;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    public class VlessLinkTests
    {
        [Fact]
        public void ParsesRealityLinkFields()
        {
            var link = VlessLink.Parse("vless://0b3f9e8a-1c2d-4e5f-8a9b-112233445566@node.example:8443"
                + "?type=tcp&security=reality&sni=www.example.com&fp=chrome&pbk=KEY&sid=ab12&flow=xtls-rprx-vision#%D0%9D%D0%BB");
            Assert.Equal("0b3f9e8a-1c2d-4e5f-8a9b-112233445566", link.Uuid);
            Assert.Equal("node.example", link.Host);
            Assert.Equal(8443, link.Port);
            Assert.Equal("reality", link.Security);
            Assert.Equal("www.example.com", link.Sni);
            Assert.Equal("KEY", link.PublicKey);
            // The fragment is percent-decoded as UTF-8 into the remark.
            Assert.Equal("Нл", link.Remark);
            // The link has no encryption parameter, so it reads as none.
            Assert.Equal("none", link.Encryption);
        }

        [Fact]
        public void RejectsLinkWithoutUuidOrScheme()
        {
            Assert.False(VlessLink.TryParse("vless://node.example:443?type=tcp", out _));
            Assert.False(VlessLink.TryParse("trojan://pw@node.example:443", out _));
        }
    }
}

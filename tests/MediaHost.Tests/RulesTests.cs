/*
 * Unit tests that call the pipe name parser and the URL policy directly, without starting any
 * process.
 */
using System;
using System.IO;
using Xunit;

namespace Lannovik.MediaHost.Tests
{
    public class RulesTests
    {
        [Fact]
        public void PipeNameMustFollowThePatternWithOrWithoutThePipePrefix()
        {
            string name;
            Assert.True(Arguments.TryGetPipeName(new[] { "--pipe", "lannovik-media-0123456789abcdef" }, out name));
            Assert.Equal("lannovik-media-0123456789abcdef", name);
            // The \\.\pipe\ prefix is stripped, so both forms give the same bare name.
            Assert.True(Arguments.TryGetPipeName(new[] { "--pipe", @"\\.\pipe\lannovik-media-0123456789abcdef" }, out name));
            Assert.Equal("lannovik-media-0123456789abcdef", name);
            // Refused when the part after the prefix is too short, when the prefix differs, when
            // the flag is not --pipe, and when no value follows the flag.
            Assert.False(Arguments.TryGetPipeName(new[] { "--pipe", "lannovik-media-0123" }, out name));
            Assert.False(Arguments.TryGetPipeName(new[] { "--pipe", "other-media-0123456789abcdef" }, out name));
            Assert.False(Arguments.TryGetPipeName(new[] { "--name", "lannovik-media-0123456789abcdef" }, out name));
            Assert.False(Arguments.TryGetPipeName(new[] { "--pipe" }, out name));
        }

        [Fact]
        public void UrlPolicyTrustsItsHttpsHostsAndOpensLoopbackAndLocalMediaFilesOnlyInTestMode()
        {
            Uri uri;
            Assert.True(UrlPolicy.TryValidate("https://media.lannovik.site/a.mp4", false, out uri));
            // A subdomain of an allowed domain passes, but a name that merely ends in the same
            // letters does not.
            Assert.True(UrlPolicy.TryValidate("https://cdn.myqcloud.com/a.mp4", false, out uri));
            Assert.False(UrlPolicy.TryValidate("https://evilmyqcloud.com/a.mp4", false, out uri));
            // Outside test mode, user info, an explicit port, plain http and localhost are each
            // refused even for an allowed host.
            Assert.False(UrlPolicy.TryValidate("https://user@media.lannovik.site/a.mp4", false, out uri));
            Assert.False(UrlPolicy.TryValidate("https://media.lannovik.site:8443/a.mp4", false, out uri));
            Assert.False(UrlPolicy.TryValidate("http://media.lannovik.site/a.mp4", false, out uri));
            Assert.False(UrlPolicy.TryValidate("https://localhost/a.mp4", false, out uri));
            // Test mode allows localhost over http or https and on any port, but it still refuses
            // other http hosts.
            Assert.True(UrlPolicy.TryValidate("https://localhost:8443/a.mp4", true, out uri));
            Assert.True(UrlPolicy.TryValidate("http://localhost/a.mp4", true, out uri));
            Assert.False(UrlPolicy.TryValidate("http://example.com/a.mp4", true, out uri));
            string sample = new Uri(Path.Combine(DesktopApp.Root, "tests/media/sample.mp4")).AbsoluteUri;
            // Only test mode opens the local sample file, and even test mode refuses README.md.
            Assert.True(UrlPolicy.TryValidate(sample, true, out uri));
            Assert.False(UrlPolicy.TryValidate(sample, false, out uri));
            Assert.False(UrlPolicy.TryValidate(new Uri(Path.Combine(DesktopApp.Root, "README.md")).AbsoluteUri, true, out uri));
        }
    }
}

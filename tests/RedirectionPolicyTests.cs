/*
 * Checks how DownloadContext decides whether a redirect from one URL to another is allowed in
 * three setups: no policy at all, a per-user XML policy file, and a policy key under the current
 * user's registry hive. Each test writes its policy first and only then builds a new
 * DownloadContext. Dispose removes both the file and the registry key, so one test's policy cannot
 * carry over into the next.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SAP.VE.FileTransfer.Tests
{
    public class RedirectionPolicyTests : ContainerTest
    {
        const string PolicyKey = @"Software\Policies\SAP\SAP 3D Visual Enterprise";
        static string PolicyFile
        {
            // Built under the roaming ApplicationData folder, so the policy file is per user.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP", "SAP 3D Visual Enterprise", "URLRedirection.xml"); }
        }

        static void WritePolicyFile(bool urlProtection, string domain)
        {
            // The folder may not exist on a clean profile, and WriteAllText fails without it.
            Directory.CreateDirectory(Path.GetDirectoryName(PolicyFile));
            // The domain goes into the XML unescaped, so it must not hold characters such as < or
            // &.
            File.WriteAllText(PolicyFile, string.Format(
                "<UrlRedirectionPolicy xmlns='http://schemas.sap.com/VE/UrlRedirection/2014/Feb'>" +
                "<Whitelist UrlProtection='{0}'><Domain>{1}</Domain></Whitelist></UrlRedirectionPolicy>", urlProtection ? "true" : "false", domain));
        }

        public override void Dispose()
        {
            File.Delete(PolicyFile);
            // Passing false makes DeleteSubKeyTree do nothing when the key is absent, which is the
            // case for the tests that never create it.
            Registry.CurrentUser.DeleteSubKeyTree(PolicyKey, false);
            base.Dispose();
        }

        [Fact]
        public void Without_a_policy_only_redirects_within_the_domain_are_allowed()
        {
            var context = new DownloadContext();
            // The same host with a different path passes. A target that does not parse as a URL is
            // rejected.
            Assert.True(context.IsAllowedUrlRedirection("http://a.example/x", "http://a.example/y/z"));
            Assert.False(context.IsAllowedUrlRedirection("http://a.example/x", "http://b.example/x"));
            Assert.False(context.IsAllowedUrlRedirection("http://a.example/x", "not a url"));
        }

        [Fact]
        public void The_policy_file_whitelists_domains_or_turns_protection_off()
        {
            WritePolicyFile(true, "b.example");
            var context = new DownloadContext();
            Assert.True(context.IsAllowedUrlRedirection("http://a.example/x", "http://b.example/x"));
            // Moving from http to https on a whitelisted domain is still allowed, because the
            // whitelist entry names a bare domain.
            Assert.True(context.IsAllowedUrlRedirection("http://a.example/x", "https://b.example/x"));
            Assert.False(context.IsAllowedUrlRedirection("http://a.example/x", "http://c.example/x"));

            // With UrlProtection false, any target passes, even one missing from the whitelist. A
            // fresh context is built after the file is rewritten.
            WritePolicyFile(false, "b.example");
            Assert.True(new DownloadContext().IsAllowedUrlRedirection("http://a.example/x", "http://c.example/x"));
        }

        [Fact]
        public void The_group_policy_wins_over_the_file()
        {
            // The file and the registry disagree on purpose. The file turns protection off and
            // lists b.example, while the registry turns it on and lists c.example. The asserts
            // show that only the registry's settings take effect.
            WritePolicyFile(false, "b.example");
            using (RegistryKey policy = Registry.CurrentUser.CreateSubKey(PolicyKey))
            {
                policy.SetValue("URLRedirectProtection", 1, RegistryValueKind.DWord);
                using (RegistryKey whitelist = policy.CreateSubKey("URLWhiteList"))
                {
                    // Registry whitelist entries are numbered values whose data is a full URL,
                    // scheme included.
                    whitelist.SetValue("1", "http://c.example");
                }
            }

            var context = new DownloadContext();
            Assert.False(context.AllowAnyUrlRedirection);
            Assert.True(context.IsAllowedUrlRedirection("http://a.example/x", "http://c.example/x"));
            Assert.False(context.IsAllowedUrlRedirection("http://a.example/x", "http://b.example/x"));
        }
    }
}

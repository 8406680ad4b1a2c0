/*
 * Checks Digest's HA1 and response calculations: first against a fixed expected value, then
 * against MD5 hashes the test builds with H. The second test covers the MD5-sess form of HA1 and
 * the empty-qop and auth-int forms of the response.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using VoiceElements.Common;
using Xunit;

namespace VoiceElements.Tests
{
    public class DigestTests
    {
        const string Nonce = "dcd98b7102dd2f0e8b11d0f600bfb0c093";

        /// <summary>
        /// H gives the lowercase hex MD5 of the ASCII bytes, the form that Digest's results are
        /// compared in.
        /// </summary>
        static string H(string s) { return Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(s))).ToLowerInvariant(); }

        [Fact]
        public void Rfc2617Example()
        {
            string ha1 = Digest.DigestCalcHA1("MD5", "Mufasa", "testrealm@host.com", "Circle Of Life", Nonce, "0a4f113b");
            Assert.Equal("6629fae49393a05397450978507c4ef1",
                Digest.DigestCalcResponse(ha1, Nonce, "00000001", "0a4f113b", "auth", "GET", "/dir/index.html", ""));
        }

        [Fact]
        public void SessionAndQopVariantsHashTheRightFields()
        {
            string ha1 = H("Mufasa:testrealm@host.com:Circle Of Life");
            // With MD5-sess, HA1 hashes the plain HA1 together with the nonce and cnonce, joined
            // by colons.
            Assert.Equal(H(ha1 + ":n:c"), Digest.DigestCalcHA1("MD5-sess", "Mufasa", "testrealm@host.com", "Circle Of Life", "n", "c"));
            // With an empty qop, the response hashes only HA1, the nonce and H(method:uri); the
            // count, cnonce and body "e" take no part.
            Assert.Equal(H(ha1 + ":n:" + H("GET:/x")), Digest.DigestCalcResponse(ha1, "n", "1", "c", "", "GET", "/x", "e"));
            // With auth-int, H2 also hashes the body, and the response adds the count, cnonce and
            // qop between the nonce and H2.
            Assert.Equal(H(ha1 + ":n:1:c:auth-int:" + H("GET:/x:e")), Digest.DigestCalcResponse(ha1, "n", "1", "c", "auth-int", "GET", "/x", "e"));
        }
    }
}

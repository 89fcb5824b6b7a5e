using System.Text;
using System.Text.Json.Nodes;
using Selnerex.Cloud;

namespace Selnerex.Tests.Cloud;

[TestClass]
public class SessionRulesTests
{
    static string Token(string payload) =>
        "eyJhbGciOiJIUzI1NiJ9." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=') + ".sig";

    [TestMethod]
    public void ClaimsNameTheAccountAndWhetherItIsAnonymous()
    {
        Assert.AreEqual(new Claims("u1", true, null), CloudSession.Claims(Token("""{"sub":"u1"}""")));
        Assert.AreEqual(new Claims("u2", false, "a@b.cd"), CloudSession.Claims(Token("""{"sub":"u2","email":"a@b.cd"}""")));
        Assert.AreEqual(new Claims("u3", true, "a@b.cd"), CloudSession.Claims(Token("""{"sub":"u3","email":"a@b.cd","is_anonymous":true}""")));
        Assert.AreEqual(new Claims("u4", true, null), CloudSession.Claims(Token("""{"sub":"u4","email":""}""")));
        // Base64url characters in the payload are read back.
        Assert.AreEqual("ü?>", CloudSession.Claims(Token("""{"sub":"ü?>"}"""))?.Sub);
        Assert.IsNull(CloudSession.Claims(Token("""{"email":"a@b.cd"}""")));
        Assert.IsNull(CloudSession.Claims("a.b"));
        Assert.IsNull(CloudSession.Claims("a.!!!.c"));
    }

    [TestMethod]
    public void SessionsNeedTwoPrintableTokens()
    {
        JsonObject Json(string json) => (JsonObject)JsonNode.Parse(json)!;
        Assert.AreEqual(new AuthSession("a.b.c", "r1", 600),
            CloudSession.SessionFrom(Json("""{"access_token":"a.b.c","refresh_token":"r1","expires_in":600}""")));
        foreach (var expires in new[] { "0", "-5", "\"600\"", "1e12", "null" })
            Assert.AreEqual(3600, CloudSession.SessionFrom(Json($$"""{"access_token":"a","refresh_token":"r","expires_in":{{expires}}}"""))?.ExpiresIn, expires);
        Assert.IsNull(CloudSession.SessionFrom(Json("""{"access_token":"a b","refresh_token":"r"}""")));
        Assert.IsNull(CloudSession.SessionFrom(Json("""{"access_token":"a"}""")));
        Assert.IsNull(CloudSession.SessionFrom(Json("""{"access_token":"a","refresh_token":"ключ"}""")));
    }
}

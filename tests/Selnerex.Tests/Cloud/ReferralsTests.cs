using Selnerex.Cloud;

namespace Selnerex.Tests.Cloud;

[TestClass]
public class ReferralsTests
{
    [DataTestMethod]
    [DataRow(" k7m9pq ", "SD-K7M9PQ")]
    [DataRow("sd-k7m9pq", "SD-K7M9PQ")]
    [DataRow("SD-", null)]
    [DataRow("SD-K7M9P", null)]
    [DataRow("SD-K7M9PQ2", null)]
    [DataRow("SD-K7M9P0", null)]
    [DataRow("SD-K7M9PI", null)]
    public void CodesAreNormalisedOrRefused(string raw, string? code)
    {
        Assert.AreEqual(code, Referrals.Code(raw));
    }

    [DataTestMethod]
    [DataRow("selnerex://referral#sd-k7m9pq", true, "SD-K7M9PQ")]
    [DataRow("SELNEREX://REFERRAL/#SD-K7M9PQ", true, "SD-K7M9PQ")]
    [DataRow("selnerex://referral?x=1#sd%2Dk7m9pq", true, "SD-K7M9PQ")]
    [DataRow("selnerex://referral", true, null)]
    [DataRow("selnerex://referral#%E0%A4%A", true, null)]
    [DataRow("selnerex://referrals#sd-k7m9pq", false, null)]
    [DataRow("selnerex://auth#sd-k7m9pq", false, null)]
    public void DeepLinksCarryTheirCode(string raw, bool handled, string? code)
    {
        Assert.AreEqual((handled, code), Referrals.DeepLink(raw));
    }

    [TestMethod]
    public void LinksAddressesAndSignInArgumentsAreChecked()
    {
        Assert.IsTrue(Referrals.IsInviteLink("https://selnerex.example/r/K7M9PQ"));
        foreach (var bad in new[] { "HTTPS://selnerex.example/r", "http://selnerex.example/r", "https://user@selnerex.example/r",
                     "https://selnerex.example/r x", "" })
            Assert.IsFalse(Referrals.IsInviteLink(bad), bad);

        Assert.IsTrue(Referrals.IsEmailAddress("анна@почта.рф"));
        foreach (var bad in new[] { "a@b", "a b@c.de", "a@@c.de", "a@c..de", "<a>@c.de", "" })
            Assert.IsFalse(Referrals.IsEmailAddress(bad), bad);

        Assert.AreEqual("123456", AccountArgs.SignInCode("123-456"));
        Assert.AreEqual("123456", AccountArgs.SignInCode(" 12 34 56 "));
        Assert.IsNull(AccountArgs.SignInCode("12345"));
        Assert.IsNull(AccountArgs.SignInCode("١٢٣٤٥٦"));

        Assert.AreEqual(("Ann", true), AccountArgs.CleanName("  Ann "));
        Assert.AreEqual(((string?)null, true), AccountArgs.CleanName("   "));
        Assert.AreEqual(((string?)null, false), AccountArgs.CleanName("Ann\nLee"));
        Assert.AreEqual(((string?)null, false), AccountArgs.CleanName(new string('x', 61)));
        Assert.AreEqual((new string('x', 60), true), AccountArgs.CleanName(new string('x', 60)));
    }

    const string Claim = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    const string Checkout = "https://payonline.one/quick?a=stripe&p=prod_95279aa6ec&currencies=usd&sd_claim=" + Claim;

    [TestMethod]
    public void CheckoutLinksMustNameTheAskedProductOnce()
    {
        Assert.AreEqual(Checkout, BillingClient.CheckoutUrl(Checkout, "pro", "monthly", "usd"));
        var rub = "https://payonline.one/quick?sd_claim=" + Claim + "&currencies=rub&p=prod_2a0088d7e7&a=cloudpayments";
        Assert.AreEqual(rub, BillingClient.CheckoutUrl(rub, "growth", "yearly", "rub"));
        foreach (var (link, plan) in new[]
                 {
                     (Checkout, "growth"),
                     (Checkout.Replace("a=stripe", "a=cloudpayments"), "pro"),
                     (Checkout.Replace("sd_claim=0", "sd_claim=A"), "pro"),
                     (Checkout + "&x=1", "pro"),
                     (Checkout.Replace("currencies=usd", "a=stripe"), "pro"),
                     (Checkout + "#", "pro"),
                     (Checkout.Replace("https://", "http://"), "pro"),
                     (Checkout.Replace("a=stripe", "a=str+ipe"), "pro"),
                 })
            Assert.ThrowsException<BillingException>(() => BillingClient.CheckoutUrl(link, plan, "monthly", "usd"), link);
    }
}

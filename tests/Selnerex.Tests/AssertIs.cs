// The assertion helper the first commit's tests (src/Bridge/*Tests.cs) are written with.
internal static class AssertIs
{
    public static void EqualTo<T>(T expected, T actual) => Assert.AreEqual(expected, actual);
    public static void True(bool condition) => Assert.IsTrue(condition);
    public static void False(bool condition) => Assert.IsFalse(condition);
}

namespace ThreadWeaver.Tests;

/// <summary>Files the tests use that aren't kept in the repository; tests/run.sh fetches them.</summary>
internal static class TestData
{
    private static string Folder => Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".data");

    /// <summary>The Enron sample .pst from the pst-extractor npm package (MIT).</summary>
    public static string EnronPst => Path.GetFullPath(Path.Combine(Folder, "enron.pst"));
}

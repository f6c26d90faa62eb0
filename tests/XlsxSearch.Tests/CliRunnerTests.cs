/*
 * Runs CliRunner.Run with console output captured and checks what it prints for each workbook and
 * which exit codes it returns for bad arguments. Each test uses its own temp folder, which is
 * deleted on dispose.
 */
namespace XlsxSearch.Tests;

public class CliRunnerTests : IDisposable
{
    private readonly string _folder = Workbooks.NewFolder();

    public void Dispose() => Directory.Delete(_folder, true);

    private static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        // Console.Out is process-wide, so the original writer is restored in finally even when Run
        // throws.
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            return (CliRunner.Run(args), output.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    [Fact]
    public void Run_PrintsCellAndShapeHitsPerWorkbook()
    {
        var path = Workbooks.Write(Path.Combine(_folder, "a.xlsx"));

        var (code, output) = Run("--cli", _folder, "apple");

        Assert.Equal(0, code);
        Assert.Contains($"=== {path} ===", output);
        Assert.Contains("  Fruit | Cell  | A1 | Green Apple", output);
        Assert.Contains("  Fruit | Shape | Note Box | first apple line", output);
    }

    [Fact]
    public void Run_ReturnsErrorCodesForBadArguments()
    {
        // Expected codes are 1 for a missing or blank keyword and 3 for a folder that does not
        // exist.
        Assert.Equal(1, Run("--cli", _folder).Code);
        Assert.Equal(1, Run("--cli", _folder, " ").Code);
        Assert.Equal(3, Run("--cli", Path.Combine(_folder, "missing"), "apple").Code);
    }
}

/*
 * Exercises the link service and the file age calculator on real files in a temporary folder.
 * Links are checked by reading through them, and ages by the text and hue that a fixed clock
 * gives.
 */
using DalmeTia.Infrastructure.Services;
using DalmeTia.Infrastructure.Services.Links;

namespace DalmeTia.Tests;

public sealed class LinkAndAgeTests
{
    [Fact]
    public void Hard_and_symbolic_links_point_at_their_target()
    {
        using var dir = new TempDir();
        var target = dir.File("target.txt", "data");
        var folder = dir.Folder("folder");
        var links = new LinkService();

        var hard = links.CreateHardLink(dir["hard.txt"], target);
        Assert.True(hard.Success, hard.Message);
        // A hard link shares the target's data, so text appended to the target is read back
        // through the link.
        File.AppendAllText(target, "+");
        Assert.Equal("data+", File.ReadAllText(dir["hard.txt"]));

        Assert.True(links.CreateSymbolicLink(dir["sym"], target, isDirectory: false).Success);
        Assert.Equal(target, new FileInfo(dir["sym"]).LinkTarget);
        Assert.True(links.CreateSymbolicLink(dir["symdir"], folder, isDirectory: true).Success);
        Assert.True(Directory.Exists(dir["symdir"]));

        // Creating the hard link a second time fails because its path now exists. A symbolic link
        // to a path that was never created fails too.
        Assert.False(links.CreateHardLink(dir["hard.txt"], target).Success);
        Assert.False(links.CreateSymbolicLink(dir["other"], dir["missing"], false).Success);
    }

    [Theory]
    [InlineData(20, "20'", 0)]
    [InlineData(90, "1时30'", null)]
    [InlineData(60 * 24 * 45, "1月", null)]
    [InlineData(60 * 24 * 4000, "10年", 280)]
    public void File_age_reads_in_the_largest_unit(int minutes, string text, int? hue)
    {
        var now = new DateTime(2026, 12, 15, 12, 0, 0);
        var age = new FileAgeCalculator().Calculate(now.AddMinutes(-minutes), now);
        Assert.Equal(text, age.Text);
        if (hue is not null) Assert.Equal(hue.Value, age.Hue);
    }
}

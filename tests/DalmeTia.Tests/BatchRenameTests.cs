/*
 * Checks the rename rule engine's preview for each rule kind, numbering resets and collision
 * suffixes, then applies plans on disk through BatchFileService and undoes them. Applying goes
 * through temporary names in two phases, so chains and swaps can be renamed and undone; hand-built
 * plans cover those overlaps, a target already taken by a file outside the plan, and a cancel at a
 * chosen rename. The cancel comes from a DispatchProxy that wraps the real file system and counts
 * RenameAsync calls.
 */
using System.Reflection;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;
using DalmeTia.Core.Models.Batch;
using DalmeTia.Infrastructure.Services;
using DalmeTia.Infrastructure.Services.Batch;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalmeTia.Tests;

public sealed class BatchRenameTests
{
    /// <summary>
    /// Used for previews of items whose folder need not exist.
    /// </summary>
    private readonly RenameRuleEngine _engine = new();

    /// <summary>
    /// Builds an item from name and folder alone; Extension keeps its dot, as Path.GetExtension
    /// returns it.
    /// </summary>
    private static FileSystemItem Item(string name, string folder = "/work") => new()
    {
        Name = name,
        FullPath = Path.Combine(folder, name),
        DirectoryPath = folder,
        Extension = Path.GetExtension(name),
    };

    /// <summary>
    /// Plans a single item with the given rules and returns its new name.
    /// </summary>
    private string Preview(string name, params RenameRule[] rules) =>
        _engine.BuildPlan([Item(name)], rules).Items.Single().NewName;

    [Theory]
    [InlineData(RemoveKeywordScope.KeywordOnly, "pre_KEY_KEY_post")]
    [InlineData(RemoveKeywordScope.BeforeKeyword, "KEY_post")]
    [InlineData(RemoveKeywordScope.AfterKeyword, "pre_")]
    [InlineData(RemoveKeywordScope.ThroughKeyword, "_post")]
    public void Each_keyword_scope_removes_what_its_name_says(RemoveKeywordScope scope, string expected)
    {
        // KeywordOnly uses its own name: keyword "x" removes only the x from "KEYx", giving
        // pre_KEY_KEY_post. The other scopes match "key" against "KEY", so matching ignores case:
        // Before removes "pre_", After removes "_post", Through removes "pre_KEY".
        var name = scope == RemoveKeywordScope.KeywordOnly ? "pre_KEY_KEYx_post.txt" : "pre_KEY_post.txt";
        var keyword = scope == RemoveKeywordScope.KeywordOnly ? "x" : "key";
        // Rules work on the name without its extension, and ".txt" is kept.
        Assert.Equal(expected + ".txt", Preview(name, new RemoveRule(0, 0, Keyword: keyword, Scope: scope)));
    }

    [Fact]
    public void Each_rule_kind_changes_the_preview()
    {
        Assert.Equal("photo-b.jpg", Preview("photo-a.jpg", new FindReplaceRule("a", "b")));
        Assert.Equal("x-photo.jpg", Preview("photo.jpg", new InsertRule("x-", RuleInsertPosition.Prefix)));
        // Removing 2 characters from index 3 of "photo" drops "to"; moving the 2 characters "ot"
        // from index 2 to index 0 gives "otpho".
        Assert.Equal("pho.jpg", Preview("photo.jpg", new RemoveRule(3, 2)));
        Assert.Equal("otpho.jpg", Preview("photo.jpg", new MoveRule(2, 2, 0)));
        Assert.Equal("PHOTO.jpg", Preview("photo.jpg", new ChangeCaseRule(CaseConversionKind.Upper)));
        // Sentence case capitalises only the first letter and lowers the rest, while Toggle swaps
        // each letter's case: "pHoto" becomes "PhOTO".
        Assert.Equal("Photo album.jpg", Preview("pHOTO ALBUM.jpg", new ChangeCaseRule(CaseConversionKind.Sentence)));
        Assert.Equal("PhOTO.jpg", Preview("pHoto.jpg", new ChangeCaseRule(CaseConversionKind.Toggle)));
        // The new extension is lowercased and replaces the old one whatever its case.
        Assert.Equal("photo.png", Preview("photo.JPG", new ExtensionRule("PNG")));
        // Numbering from 2 in upper-alpha style appends " B" after the name.
        Assert.Equal("photo B.jpg", Preview("photo.jpg", new NumberingRule(Start: 2, Style: NumberingStyle.UpperAlpha)));
    }

    [Fact]
    public void Numbering_restarts_per_folder_and_per_extension()
    {
        var items = new[] { Item("a.txt", "/x"), Item("b.txt", "/x"), Item("c.txt", "/y"), Item("d.log", "/y") };

        var perFolder = _engine.BuildPlan(items, [new NumberingRule(Digits: 1, Reset: NumberingResetKind.PerFolder)]);
        // Per folder, /x numbers 1 and 2 and /y starts again at 1, even across extensions.
        Assert.Equal(["a 1.txt", "b 2.txt", "c 1.txt", "d 2.log"], perFolder.Items.Select(i => i.NewName));

        var perExtension = _engine.BuildPlan(items, [new NumberingRule(Digits: 1, Reset: NumberingResetKind.PerExtension, Style: NumberingStyle.LowerAlpha)]);
        // Per extension, the .txt counter runs a, b, c across both folders and .log starts again
        // at a.
        Assert.Equal(["a a.txt", "b b.txt", "c c.txt", "d a.log"], perExtension.Items.Select(i => i.NewName));
    }

    [Fact]
    public void Names_that_collide_in_the_plan_get_a_numbered_suffix()
    {
        // Removing the character at index 1 turns both names into "a.txt", so the second gets "
        // (1)" before its extension and HasConflicts is set.
        var plan = _engine.BuildPlan([Item("a1.txt"), Item("a2.txt")], [new RemoveRule(1, 1)]);
        Assert.True(plan.HasConflicts);
        Assert.Equal(["a.txt", "a (1).txt"], plan.Items.Select(i => i.NewName));
    }

    [Fact]
    public async Task Apply_renames_on_disk_and_undo_restores_the_names()
    {
        using var dir = new TempDir();
        dir.File("one.txt", "1");
        dir.File("two.txt", "2");
        // The engine and the batch service share one real file system service.
        var fs = new FileSystemService(NullLogger<FileSystemService>.Instance);
        var engine = new RenameRuleEngine(fs);
        var batch = new BatchFileService(fs);

        var items = await fs.EnumerateAsync(dir.Path);
        var plan = engine.BuildPlan(items, [new InsertRule("new-", RuleInsertPosition.Prefix)]);
        var applied = await batch.ApplyRenameAsync(plan);

        Assert.Equal(2, applied.SuccessCount);
        Assert.Equal("1", File.ReadAllText(dir["new-one.txt"]));
        Assert.True(batch.CanUndo);

        // Undo consumes the recorded batch, so CanUndo is false afterwards.
        var undone = await batch.UndoAsync();
        Assert.True(undone.Success);
        Assert.Equal("2", File.ReadAllText(dir["two.txt"]));
        Assert.False(File.Exists(dir["new-two.txt"]));
        Assert.False(batch.CanUndo);
    }

    /// <summary>
    /// The first case chains 1→2 while 2→3, the second swaps a and b; a direct rename in either
    /// would hit a name still in use, and undo faces the same overlap in reverse.
    /// </summary>
    [Theory]
    [InlineData("1.txt", "2.txt", "2.txt", "3.txt")]
    [InlineData("a.txt", "b.txt", "b.txt", "a.txt")]
    public async Task Undo_restores_a_batch_whose_new_names_overlap_its_old_ones(string first, string firstNew, string second, string secondNew)
    {
        using var dir = new TempDir();
        dir.File(first, "first");
        dir.File(second, "second");
        var batch = new BatchFileService(new FileSystemService(NullLogger<FileSystemService>.Instance));

        var applied = await batch.ApplyRenameAsync(new RenamePlan { Items = [Rename(dir, first, firstNew), Rename(dir, second, secondNew)] });
        Assert.Equal(2, applied.SuccessCount);
        Assert.Equal("second", File.ReadAllText(dir[secondNew]));

        var undone = await batch.UndoAsync();
        Assert.True(undone.Success);
        Assert.Equal("first", File.ReadAllText(dir[first]));
        Assert.Equal("second", File.ReadAllText(dir[second]));
        // Exactly two files remain, so no temporary name is left behind.
        Assert.Equal(2, Directory.GetFiles(dir.Path).Length);
        Assert.False(batch.CanUndo);
    }

    private static RenamePlanItem Rename(TempDir dir, string name, string newName) => new()
    {
        Item = Item(name, dir.Path),
        OriginalName = name,
        OriginalFullPath = dir[name],
        NewName = newName,
        NewFullPath = dir[newName],
    };

    [Fact]
    public async Task A_name_that_cannot_be_taken_in_phase_two_goes_back_to_its_original_name()
    {
        using var dir = new TempDir();
        dir.File("x.txt", "x");
        dir.File("y.txt", "y");
        dir.File("z.txt", "z");
        var batch = new BatchFileService(new FileSystemService(NullLogger<FileSystemService>.Instance));

        // y→z targets a file outside the plan that can't be replaced, and x→y depends on y being
        // freed first; both count as failed, and every file must end under its original name with
        // its own content.
        var applied = await batch.ApplyRenameAsync(new RenamePlan { Items = [Rename(dir, "y.txt", "z.txt"), Rename(dir, "x.txt", "y.txt")] });

        Assert.Equal(2, applied.FailedCount);
        Assert.Equal(["x", "y", "z"], new[] { "x.txt", "y.txt", "z.txt" }.Select(name => File.ReadAllText(dir[name])));
        Assert.Equal(3, Directory.GetFiles(dir.Path).Length);
    }

    /// <summary>
    /// Cases: a plain batch cancelled after its first rename; a swap cancelled after 2 renames,
    /// when phase one has moved both files to temporary names; a swap cancelled after 3, during
    /// phase two.
    /// </summary>
    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 2)]
    [InlineData(true, 3)]
    public async Task A_cancelled_batch_keeps_its_done_renames_undoable_and_no_temporary_names(bool swap, int renamesBeforeCancel)
    {
        using var dir = new TempDir();
        dir.File("a.txt", "a");
        dir.File("b.txt", "b");
        using var cts = new CancellationTokenSource();
        // The proxy sends every IFileSystemService call to CancelAfterRenames.Invoke; Start must
        // give it the real service before the batch uses it.
        var fs = DispatchProxy.Create<IFileSystemService, CancelAfterRenames>();
        ((CancelAfterRenames)fs).Start(new FileSystemService(NullLogger<FileSystemService>.Instance), renamesBeforeCancel, cts);
        var batch = new BatchFileService(fs);

        // A swap goes through temporary names: a cancel after its phase one puts both names back,
        // and one during its phase two lets the batch finish.
        var plan = new RenamePlan { Items = swap ? [Rename(dir, "a.txt", "b.txt"), Rename(dir, "b.txt", "a.txt")] : [Rename(dir, "a.txt", "c.txt"), Rename(dir, "b.txt", "d.txt")] };
        // Only a cancel during phase two lets the apply finish successfully; the other cases end
        // in OperationCanceledException.
        if (renamesBeforeCancel == 3)
        {
            Assert.True((await batch.ApplyRenameAsync(plan, cts.Token)).Success);
            Assert.Equal("a", File.ReadAllText(dir["b.txt"]));
        }
        else
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => batch.ApplyRenameAsync(plan, cts.Token));
        }

        // No temporary file survives any case, and undo is available except after the phase-one
        // rollback, which leaves nothing renamed.
        Assert.Equal(2, Directory.GetFiles(dir.Path).Length);
        Assert.Equal(renamesBeforeCancel != 2, batch.CanUndo);
        // Whether or not an undo entry exists, both files must end under their original names with
        // their contents.
        await batch.UndoAsync();
        Assert.Equal("a", File.ReadAllText(dir["a.txt"]));
        Assert.Equal("b", File.ReadAllText(dir["b.txt"]));
    }

    /// <summary>Hands calls on to a file system and cancels once the given number of renames is done.</summary>
    public class CancelAfterRenames : DispatchProxy
    {
        private IFileSystemService _inner = null!;
        private int _renamesLeft;
        private CancellationTokenSource _cts = null!;

        /// <summary>
        /// Sets the service to forward to, how many renames to let through and the source to
        /// cancel.
        /// </summary>
        public void Start(IFileSystemService inner, int renames, CancellationTokenSource cts) => (_inner, _renamesLeft, _cts) = (inner, renames, cts);

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Forwards every call to the real service by reflection and returns its result
            // unchanged.
            var result = method!.Invoke(_inner, args);
            // The counted rename's task is waited on before cancelling, so that rename has
            // finished on disk when the token fires.
            if (method.Name == nameof(IFileSystemService.RenameAsync) && --_renamesLeft == 0)
            {
                ((Task)result!).Wait();
                _cts.Cancel();
            }

            return result;
        }
    }
}

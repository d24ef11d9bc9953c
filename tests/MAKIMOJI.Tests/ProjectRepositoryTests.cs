/*
 * Checks creating and opening project files in a temporary folder: the defaults a new project
 * gets, which paths, titles and files are refused, the single-open lock, and the async variants'
 * need for a synchronization context.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using MAKIMOJI.Core.Models;
using MAKIMOJI.Persistence.Sqlite;
using Xunit;

namespace MAKIMOJI.Tests;

public class ProjectRepositoryTests : TempProjectFolder
{
    [Fact]
    public void CreateNewMakesAProjectThatOpenReadsBack()
    {
        string path = ProjectPath();
        using (var session = ProjectRepository.CreateNew(path, "My hand"))
        {
            var glyphs = session.LoadGlyphs();
            // The 3236 glyphs are the 271 + 2965 characters of charset version 2, and all of them
            // start as Missing.
            Assert.Equal(3236, session.CountGlyphs());
            Assert.Equal(3236, glyphs.Select(glyph => glyph.Codepoint).Distinct().Count());
            Assert.All(glyphs, glyph => Assert.Equal(GlyphStatus.Missing, glyph.Status));
        }
        // Only the project file is left after dispose, with no journal file beside it.
        Assert.Equal(new[] { path }, Directory.GetFiles(Folder));

        using (var session = ProjectRepository.Open(path))
        {
            // Reopening shows the title and the defaults a new project is given.
            Assert.Equal("My hand", session.ProjectInfo.Title);
            Assert.Equal(2, session.ProjectInfo.CharsetVersion);
            Assert.Equal("Yu Gothic", session.ProjectInfo.ReferenceFont);
            Assert.Equal(0.15, session.ProjectInfo.ReferenceOpacity);
            Assert.Equal(35, session.ProjectInfo.CorrectionStrength);
            Assert.Equal(26d, session.ProjectInfo.DefaultBrushWidth);
            Assert.True(session.ProjectInfo.PressureEnabled);
        }
    }

    [Fact]
    public void CreateNewRefusesAnExistingFileABlankTitleAndAnotherExtension()
    {
        string path = ProjectPath();
        File.WriteAllText(path, "keep me");
        Assert.Throws<ProjectAlreadyExistsException>(() => ProjectRepository.CreateNew(path, "Title"));
        Assert.Equal("keep me", File.ReadAllText(path));
        // A whitespace title and an extension other than .mkmj are refused before any file is
        // made, as the folder check after them shows.
        Assert.Throws<ArgumentException>(() => ProjectRepository.CreateNew(ProjectPath("other.mkmj"), " "));
        Assert.Throws<ArgumentException>(() => ProjectRepository.CreateNew(ProjectPath("other.db"), "Title"));
        Assert.Equal(new[] { path }, Directory.GetFiles(Folder));
    }

    [Fact]
    public void AnOpenProjectCannotBeOpenedAgainUntilDisposed()
    {
        string path = ProjectPath();
        var session = ProjectRepository.CreateNew(path, "Title");
        // Assert.Throws matches the exact type, so a second open in the same process throws the
        // base exception itself.
        Assert.Throws<ProjectPersistenceException>(() => ProjectRepository.Open(path));
        session.Dispose();
        // A second Dispose is harmless, and after it the path opens again.
        session.Dispose();
        using (ProjectRepository.Open(path)) { }
    }

    [Fact]
    public void OpenRefusesABrokenOrNewerFile()
    {
        string notSqlite = ProjectPath("text.mkmj");
        File.WriteAllText(notSqlite, "This is not a SQLite database, only some text that is long enough.");
        Assert.Throws<ProjectCorruptException>(() => ProjectRepository.Open(notSqlite));

        string newerFormat = ProjectPath("format.mkmj");
        ProjectRepository.CreateNew(newerFormat, "Title").Dispose();
        // Execute writes to the file directly, and a format_version or user_version of 2 makes
        // Open refuse the file.
        Execute(newerFormat, "UPDATE project SET format_version = 2;");
        Assert.Throws<UnsupportedProjectVersionException>(() => ProjectRepository.Open(newerFormat));

        string newerSchema = ProjectPath("schema.mkmj");
        ProjectRepository.CreateNew(newerSchema, "Title").Dispose();
        Execute(newerSchema, "PRAGMA user_version = 2;");
        Assert.Throws<UnsupportedProjectVersionException>(() => ProjectRepository.Open(newerSchema));
    }

    [Fact]
    public void AsyncCreateAndOpenRunUnderTheCallersContext()
    {
        string path = ProjectPath();
        // Without a context the call throws at once, before any task exists.
        SynchronizationContext.SetSynchronizationContext(null);
        // The task is discarded, so only a throw during the call itself is recorded.
        Assert.IsType<InvalidOperationException>(Record.Exception(() => { ProjectRepository.OpenAsync(path); }));

        new PumpingContext().Run(async () =>
        {
            (await ProjectRepository.CreateNewAsync(path, "Async")).Dispose();
            using (var session = await ProjectRepository.OpenAsync(path))
                Assert.Equal("Async", session.ProjectInfo.Title);

            // A failed open hands the lock back on this context, so the next try gets as far again.
            string broken = ProjectPath("broken.mkmj");
            File.WriteAllText(broken, "This is not a SQLite database, only some text that is long enough.");
            // Both tries give ProjectCorruptException rather than the already-open failure.
            await Assert.ThrowsAsync<ProjectCorruptException>(() => ProjectRepository.OpenAsync(broken));
            await Assert.ThrowsAsync<ProjectCorruptException>(() => ProjectRepository.OpenAsync(broken));
        });
    }

    /// <summary>
    /// Opens a plain connection outside the repository to alter a closed project file. Disposing it
    /// closes the file before the next Open.
    /// </summary>
    private static void Execute(string path, string sql)
    {
        using (var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ToString()))
        {
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}

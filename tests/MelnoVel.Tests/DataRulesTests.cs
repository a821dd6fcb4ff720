/*
 * Checks the storage layer end to end: migrations applied to a new file, and a password-protected
 * backup restored over later changes.
 */
using MelnoVel.Core.Academy;
using MelnoVel.Core.Data;
using MelnoVel.Core.Mental;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MelnoVel.Tests;

public class DataRulesTests
{
    // Les migrations sur un fichier vide : tout le schéma, une seule fois, profil local créé.
    [Fact]
    public void MigrationsBuildAnEmptyFile()
    {
        // A unique temporary folder keeps runs from sharing a file.
        var dir = Path.Combine(Path.GetTempPath(), "melnovel-tests-" + Guid.NewGuid().ToString("N"));
        var db = new MelnoVelDatabase(Path.Combine(dir, "vide.db"));
        // Pools are cleared before the folder is deleted, because pooled SQLite connections keep
        // the file open.
        try
        {
            Assert.Equal(0, db.SchemaVersion);
            // Each applied migration is reported as "v<number> …", and the last one matches the
            // new schema version; a second run applies nothing.
            var applied = db.Migrate();
            Assert.True(applied.Count > 1);
            Assert.StartsWith($"v{db.SchemaVersion} ", applied[^1]);
            Assert.Empty(db.Migrate());
            Assert.Equal("ok", db.IntegrityCheck());
            var profile = new AcademyRepository(db).GetProfile();
            // Migrating also creates the local profile with id 1.
            Assert.Equal((1L, "Joueur"), (profile.Id, profile.Username));
        }
        finally { SqliteConnection.ClearAllPools(); Directory.Delete(dir, true); }
    }

    // Métier 26 : sauvegarde chiffrée, restauration, contrôle d'intégrité.
    [Fact]
    public void EncryptedBackupRestoresTheData()
    {
        using var t = new TestDb();
        var mental = new MentalRepository(t.Database);
        mental.SaveCheckIn(new CheckIn(4, 4, 4, 4, "avant"));
        var backup = new BackupService(t.Database);
        var file = backup.CreateEncryptedBackup(Path.Combine(t.Dir, "copie.pvbk"), "motdepasse");

        mental.SaveCheckIn(new CheckIn(1, 1, 1, 1, "après"));
        // A wrong password throws UnauthorizedAccessException and leaves the current data
        // untouched.
        Assert.Throws<UnauthorizedAccessException>(() => backup.Restore(file, "mauvais-mdp"));
        Assert.Equal("après", mental.TodayCheckIn()!.Note);

        // Restoring with the right password brings back the check-in saved before the backup.
        backup.Restore(file, "motdepasse");
        Assert.Equal("avant", mental.TodayCheckIn()!.Note);
        Assert.Equal("ok", t.Database.IntegrityCheck());
    }
}

using Cytebex.Core.Data;
using Cytebex.Shared.Data;
using Cytebex.Shared.Data.Storage;

namespace Cytebex.Tests;

public class StorageTests
{
    private static string StoreFile(string name) => Path.Combine(FileStorage.StorageDirectoryPath, name);

    private static long UserRecordIdAfterReload()
    {
        FileStorage.SharedInstance.Load();
        return new SharedDAO().UserRecordId;
    }

    [Fact]
    public void DaoSurvivesReloadFromPrimaryThenTempThenBackup()
    {
        TestApp.Start();
        var dao = Repository.Get<ISharedDAO>();
        dao.UserRecordId = 41;
        dao.Save();
        dao.UserRecordId = 42;
        dao.Save();

        Assert.Equal(42, UserRecordIdAfterReload());

        File.WriteAllBytes(StoreFile("storage.dat"), Array.Empty<byte>());
        Assert.Equal(42, UserRecordIdAfterReload());

        File.Delete(StoreFile("storage.tmp"));
        Assert.Equal(41, UserRecordIdAfterReload());
    }

    [Fact]
    public void StoredDataIsEncrypted()
    {
        TestApp.Start();
        var dao = Repository.Get<ISharedDAO>();
        dao.PatientAppId = "patient-app-7";
        dao.Save();

        Assert.DoesNotContain("patient-app-7", File.ReadAllText(StoreFile("storage.dat")));
        FileStorage.SharedInstance.Load();
        var stored = Convert.FromBase64String(FileStorage.SharedInstance[new SharedDAO().Key]);
        Assert.DoesNotContain("patient-app-7", System.Text.Encoding.UTF8.GetString(stored));
        Assert.Equal("patient-app-7", new SharedDAO().PatientAppId);
    }

    [Fact]
    public void DaoWhoseStoredValueDoesNotDecryptStartsEmpty()
    {
        TestApp.Start();
        var dao = new SharedDAO();
        FileStorage.SharedInstance[dao.Key] = Convert.ToBase64String(new byte[48]);

        Assert.Equal(0, dao.UserRecordId);
    }
}

/*
 * Tests Profile's typed getters and setters in memory, and round trips through each storage mode.
 * Mode 0 keeps a file named after the profile next to the assembly, and mode 1 keeps name.bin in a
 * folder of that name under ApplicationData. Modes 2 and 3 keep a SQLite database, name.QUAVINOR,
 * under QuaviNor in ApplicationData and CommonApplicationData respectively. StoreAndReopen stores
 * three values and reloads them into a new instance, and AssertStored checks them. Each test
 * deletes the files it made.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

using Mono.Data.Sqlite;
using QuaviNor;
using Xunit;

public class ProfileTests
{
    /// <summary>
    /// Joins the names onto the folder in order, for example ApplicationData, "QuaviNor",
    /// "x.QUAVINOR".
    /// </summary>
    static string AppData(Environment.SpecialFolder folder, params string[] names)
    {
        string path = Environment.GetFolderPath(folder);
        foreach (string name in names) path = Path.Combine(path, name);
        return path;
    }

    static string BesideAssembly(string name)
    {
        return Path.Combine(Path.GetDirectoryName(typeof(Profile).Assembly.Location), name);
    }

    static Profile StoreAndReopen(string name, int mode, int number)
    {
        // RestoreProfile runs before the writes, in the order a program would use.
        Profile profile = new Profile(name, mode, number);
        profile.RestoreProfile();
        profile.WriteProfileInt("lowpass", 800);
        profile.WriteProfileString("title", "タイトル");
        profile.WriteProfileBool("flag", true);
        profile.StoreProfile();

        // A separate instance, so the values asserted later must come from storage and not from
        // memory.
        Profile restored = new Profile(name, mode, number);
        restored.RestoreProfile();
        return restored;
    }

    static void AssertStored(Profile restored)
    {
        Assert.Equal(800, restored.GetProfileInt("lowpass"));
        Assert.Equal("タイトル", restored.GetProfileString("title"));
        Assert.True(restored.GetProfileBool("flag"));
        // The user name is stored under "UserName", although the test never writes it.
        Assert.Equal(Environment.UserName, restored.GetProfileString("UserName"));
    }

    // Profile's file layout: key and IV lengths, key, IV, then the DES-encrypted serialized table
    static void WriteProfileOfUser(string path, string userName, object other = null)
    {
        Hashtable table = new Hashtable();
        table.Add("UserName", userName);
        // The value is stored as a string, and GetProfileInt still reads it as 800.
        table.Add("lowpass", "800");
        if (other != null) table.Add("other", other);
        MemoryStream plain = new MemoryStream();
        new BinaryFormatter().Serialize(plain, table);

        // A new random key and IV each time, written in the header so the file can be decrypted.
        // For DES both are 8 bytes long, so both length bytes are 8.
        DESCryptoServiceProvider des = new DESCryptoServiceProvider();
        using (FileStream file = new FileStream(path, FileMode.Create))
        {
            file.WriteByte((byte)des.Key.Length);
            file.WriteByte((byte)des.IV.Length);
            file.Write(des.Key, 0, des.Key.Length);
            file.Write(des.IV, 0, des.IV.Length);
            // Disposing the CryptoStream writes the final padded block; without it the file would
            // end short.
            using (CryptoStream crypto = new CryptoStream(file, des.CreateEncryptor(), CryptoStreamMode.Write))
            {
                crypto.Write(plain.ToArray(), 0, (int)plain.Length);
            }
        }
    }

    [Fact]
    public void TypedValuesInMemory()
    {
        Profile profile = new Profile("QuaviNorTestMemory", 0, 0);

        Assert.Equal(5, profile.GetProfileInt("count", 5));
        // Reading with a default stored that default: the same read without one now gives 5.
        Assert.Equal(5, profile.GetProfileInt("count"));
        profile.WriteProfileInt("count", 7);
        Assert.Equal(7, profile.GetProfileInt("count", 5));

        Assert.Equal("a", profile.GetProfileString("name", "a"));
        profile.WriteProfileString("name", "b");
        Assert.Equal("b", profile.GetProfileString("name"));
        // A missing string with no default comes back empty, not null.
        Assert.Equal("", profile.GetProfileString("missing"));

        Assert.True(profile.GetProfileBool("on", true));
        // The default true of the bool read was stored as 1, so the int getter sees 1.
        Assert.Equal(1, profile.GetProfileInt("on"));
        profile.WriteProfileBool("on", false);
        // Booleans are stored as the strings "1" and "0".
        Assert.Equal("0", profile.profile["on"]);
        Assert.False(profile.GetProfileBool("on", true));

        Assert.Equal(1.5, profile.GetProfileObject("ratio", 1.5));
        profile.WriteProfileObject("ratio", 2.5);
        Assert.Equal(2.5, profile.GetProfileObject("ratio"));
        // A missing object with no default is null.
        Assert.Null(profile.GetProfileObject("none"));
    }

    [Fact]
    public void FileModeOneStoresInApplicationData()
    {
        string name = "QuaviNorTestMode1";
        string folder = AppData(Environment.SpecialFolder.ApplicationData, name);
        try
        {
            AssertStored(StoreAndReopen(name, 1, 0));
            Assert.True(File.Exists(Path.Combine(folder, name + ".bin")));
        }
        finally
        {
            // Recursive, because mode 1 creates a folder of its own.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void FileModeZeroStoresBesideTheAssembly()
    {
        string name = "QuaviNorTestMode0";
        try
        {
            AssertStored(StoreAndReopen(name, 0, 0));
            // In mode 0 the file has no extension; its name is the profile name itself.
            Assert.True(File.Exists(BesideAssembly(name)));
        }
        finally
        {
            File.Delete(BesideAssembly(name));
        }
    }

    [Fact]
    public void FileOfAnotherUserOrNoFileRestoresEmpty()
    {
        string name = "QuaviNorTestOtherUser";
        try
        {
            Profile profile = new Profile(name, 0, 0);
            profile.RestoreProfile();
            // With no file, restoring gives an empty table.
            Assert.Empty(profile.profile);

            WriteProfileOfUser(BesideAssembly(name), Environment.UserName);
            profile.RestoreProfile();
            Assert.Equal(800, profile.GetProfileInt("lowpass"));

            // A file whose UserName differs restores as empty, even on an instance that held
            // values before.
            WriteProfileOfUser(BesideAssembly(name), Environment.UserName + "x");
            profile.RestoreProfile();
            Assert.Empty(profile.profile);

            // a saved table holds strings and numbers: a file with an object of another type is not read
            WriteProfileOfUser(BesideAssembly(name), Environment.UserName, new Version(1, 2));
            // The Version object makes restoring give an empty table.
            profile.RestoreProfile();
            Assert.Empty(profile.profile);
        }
        finally
        {
            File.Delete(BesideAssembly(name));
        }
    }

    [Fact]
    public void DatabaseModeTwoStoresOneRecordPerProfile()
    {
        string name = "QuaviNorTestMode2";
        string path = AppData(Environment.SpecialFolder.ApplicationData, "QuaviNor", name + ".QUAVINOR");
        try
        {
            // Number 1 selects the record checked below as 'profile1' in table PROFILES.
            Profile restored = StoreAndReopen(name, 2, 1);
            AssertStored(restored);

            restored.WriteProfileInt("lowpass", 900);
            restored.StoreProfile();
            // A different number is a separate record, and it starts empty.
            Profile other = new Profile(name, 2, 2);
            other.RestoreProfile();
            Assert.Empty(other.profile);
            other.WriteProfileInt("lowpass", 100);
            other.StoreProfile();

            Profile again = new Profile(name, 2, 1);
            again.RestoreProfile();
            // Gives 900, not 800 or 100: the second store of record 1 took effect, and storing
            // record 2 did not touch it.
            Assert.Equal(900, again.GetProfileInt("lowpass"));

            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            using (SqliteCommand count = new SqliteCommand(
                        "SELECT COUNT(*) FROM PROFILES WHERE name = 'profile1'", connection))
            {
                connection.Open();
                // SQLite returns COUNT(*) as a long, hence 1L. Storing record 1 twice left one
                // row.
                Assert.Equal(1L, count.ExecuteScalar());
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void DatabaseModeThreeStoresInCommonApplicationData()
    {
        string name = "QuaviNorTestMode3";
        string path = AppData(Environment.SpecialFolder.CommonApplicationData, "QuaviNor", name + ".QUAVINOR");
        try
        {
            AssertStored(StoreAndReopen(name, 3, 0));
            // Mode 3 uses the machine-wide CommonApplicationData folder.
            Assert.True(File.Exists(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}

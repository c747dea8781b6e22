/*
 * Keeps a per-application settings table (a Hashtable) in memory and saves it either as a single
 * file or as a row in a local database, depending on the mode given to the constructor. The
 * constructor only works out where the data lives. RestoreProfile has to be called to load earlier
 * values; the typed Get and Write methods then read and change the table in memory, and
 * StoreProfile writes it back. Both storage paths use one byte layout: a key length byte, an IV
 * length byte, the DES key and IV themselves, then the DES-encrypted BinaryFormatter image of the
 * table. A loaded table is kept only when its stored UserName entry equals the current user name.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Microsoft.Win32;
using System.Reflection;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using QuaviNor.Data;

namespace QuaviNor
{
    public class Profile
    {
        /// <summary>
        /// Opened and pointed at the PROFILES table in modes 2 and 3; null otherwise, and used only
        /// when useDatabase is true.
        /// </summary>
        private Database database;
        private bool useDatabase;
        /// <summary>
        /// Row key in PROFILES, set only in modes 2 and 3.
        /// </summary>
        private string profilename;

        /// <summary>
        /// The live settings table. RestoreProfile replaces this instance rather than filling it,
        /// so a reference taken before restoring keeps the old table.
        /// </summary>
        public Hashtable profile = new Hashtable();

        // 呼び出し側から指定される
        string ProductName;

        // デフォルトプロファイルのパス
        // Program Files\???\???.exe
        private string MyAppDataPath;
        /// <summary>
        /// In modes 0 and 1 this is the profile file path; in modes 2 and 3 it is the database file
        /// path. StoreProfile also builds its temporary file name from it. It stays null for any
        /// other mode.
        /// </summary>
        private string dbName;
        /// <summary>
        /// b1 and b2 hold the DES key and IV read by RestoreProfile and reused by StoreProfile. If
        /// they are still unset when storing, a new pair is generated.
        /// </summary>
        private byte[] b1;
        private byte[] b2;

        public Profile(string productName, int mode, int profileNumber)
        {
            ProductName = productName;

            string appDataPath
                = System.Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData);

            DirectoryInfo directory = null;
            String[] tableNames = null;
            Boolean tableExists = false;
            String strSQL = null;

            // Any mode other than 0 to 3 leaves dbName null and useDatabase false.
            switch(mode)
            {
                default:
                    break;
                case 0:
                    // プロファイル保存先フォルダパス生成
                    string assemblyLocation = Assembly.GetExecutingAssembly().Location;
                    // Mode 0 stores the file next to the executing assembly, named exactly
                    // ProductName with no extension, and does not create any folder.
                    MyAppDataPath = System.IO.Path.GetDirectoryName(assemblyLocation);

                    // プロファイルファイル名生成
                    dbName = System.IO.Path.Combine(MyAppDataPath, ProductName);
                    break;
                case 1:
                    // プロファイル保存先フォルダパス生成
                    MyAppDataPath = System.IO.Path.Combine(appDataPath, ProductName);
                    directory = new DirectoryInfo(MyAppDataPath);

                    // 保存先フォルダ存在確認
                    if (!directory.Exists)
                    {
                        // 保存先フォルダが無い場合は新規作成
                        directory.Create();
                        directory.Refresh();
                    }

                    // プロファイルファイル名生成
                    dbName = System.IO.Path.Combine(MyAppDataPath, ProductName);
                    // Mode 1 example: ProductName "Foo" gives <ApplicationData>\Foo\Foo.bin.
                    dbName = String.Format("{0}.bin", dbName);
                    break;
                case 2:
                    // Mode 2 keeps profiles of every product in a database under
                    // <ApplicationData>\QuaviNor, one row per profile.
                    this.useDatabase = true;

                    // プロファイル保存先フォルダパス生成
                    MyAppDataPath = System.IO.Path.Combine(appDataPath, "QuaviNor");
                    directory = new DirectoryInfo(MyAppDataPath);

                    // 保存先フォルダ存在確認
                    if (!directory.Exists)
                    {
                        // 保存先フォルダが無い場合は新規作成
                        directory.Create();
                        directory.Refresh();
                    }

                    this.database = new Database();

                    dbName = String.Format("{0}.QUAVINOR", ProductName);
                    dbName = System.IO.Path.Combine(MyAppDataPath, dbName);
                    // The database file is created only when missing, so rows already saved
                    // survive.
                    if (!File.Exists(dbName)) {
                        this.database.CreateDB(dbName);
                    }

                    this.database.UseDB(dbName);

                    // The table name must match "PROFILES" exactly (a case-sensitive compare) for
                    // the CREATE TABLE below to be skipped.
                    tableNames = this.database.ListTable();
                    tableExists = false;
                    foreach (String tableName in tableNames) {
                        if (tableName.Equals("PROFILES")) {
                            tableExists = true;
                            break;
                        }
                    }
                    if (!tableExists) {
                        strSQL = @"CREATE TABLE [PROFILES]("
                               + @"[folder] TEXT NULL,"
                               + @"[name] TEXT NULL,"
                               + @"[ext] TEXT NULL,"
                               + @"[memo] MEMO NULL,"
                               + @"[image] OLEOBJECT NOT NULL,"
                               + @"[size] INTEGER NOT NULL,"
                               + @"[prev] GUID NOT NULL,"
                               + @"[guid] GUID NOT NULL,"
                               + @"[next] GUID NOT NULL,"
                               + @"[datetime] DATETIME NOT NULL)";

                        this.database.ExecuteNonQuery(strSQL);
                    }

                    this.database.UseTable("PROFILES");

                    // Example: profileNumber 3 gives row key "profile3".
                    profilename = string.Format(@"profile{0}", profileNumber);
                    break;
                case 3:
                    this.useDatabase = true;

                    // プロファイル保存先フォルダパス生成
                    appDataPath = System.Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData);
                    MyAppDataPath = System.IO.Path.Combine(appDataPath, "QuaviNor");
                    directory = new DirectoryInfo(MyAppDataPath);

                    // 保存先フォルダ存在確認
                    if (!directory.Exists)
                    {
                        // 保存先フォルダが無い場合は新規作成
                        directory.Create();
                        directory.Refresh();
                    }

                    this.database = new Database();

                    dbName = String.Format("{0}.QUAVINOR", ProductName);
                    dbName = System.IO.Path.Combine(MyAppDataPath, dbName);
                    if (!File.Exists(dbName)) {
                        this.database.CreateDB(dbName);
                    }
                    this.database.UseDB(dbName);

                    tableNames = this.database.ListTable();
                    tableExists = false;
                    foreach (String tableName in tableNames) {
                        if (tableName.Equals("PROFILES"))
                        {
                            tableExists = true;
                            break;
                        }
                    }
                    if (!tableExists) {
                        strSQL = @"CREATE TABLE [PROFILES]("
                               + @"[folder] TEXT NULL,"
                               + @"[name] TEXT NULL,"
                               + @"[ext] TEXT NULL,"
                               + @"[memo] MEMO NULL,"
                               + @"[image] OLEOBJECT NOT NULL,"
                               + @"[size] INTEGER NOT NULL,"
                               + @"[prev] GUID NOT NULL,"
                               + @"[guid] GUID NOT NULL,"
                               + @"[next] GUID NOT NULL,"
                               + @"[datetime] DATETIME NOT NULL)";

                        this.database.ExecuteNonQuery(strSQL);
                    }

                    this.database.UseTable("PROFILES");
                        
                    // Because rows are shared, the key combines user, machine and number. For
                    // example, user U on machine M with number 3 gives "profileUM3".
                    profilename
                        = String.Format(@"profile{0}{1}{2}",
                                    System.Environment.UserName,
                                    System.Environment.MachineName,
                                    profileNumber);
                    break;
            }
        }
            
        /// <summary>
        /// Loads the table from the row or file chosen by the constructor. A missing source leaves
        /// the table untouched, while unreadable data or a user name mismatch leaves an empty
        /// table. Every failure is swallowed rather than thrown.
        /// </summary>
        public void RestoreProfile()
        {
            if(useDatabase)
            {
                MemoryStream inputStream = null;
                byte[] buffer;

                // A null result means no row with this profile name exists.
                buffer = database.GetProfile(this.profilename);

                // テーブルに該当プロファイルがなかったら
                if(null == buffer)
                {
                    return;
                }

                inputStream = new MemoryStream(buffer);

                int tempLenB1;
                int tempLenB2;
                
                try
                {
                    // ReadByte returns -1 on an empty stream, so new byte[-1] throws. The catch
                    // then leaves b1 or b2 unset, and the guard below returns early.
                    tempLenB1 = inputStream.ReadByte();
                    b1 = new byte[tempLenB1];

                    tempLenB2 = inputStream.ReadByte();
                    b2 = new byte[tempLenB2];
                }
                catch {}

                try
                {
                    // If b1 or b2 was not allocated, Read throws and the catch skips straight to
                    // the length guard.
                    inputStream.Read(b1, 0, b1.Length);
                    inputStream.Read(b2, 0, b2.Length);
                }
                catch {}

                // Everything after the two length bytes, key and IV is ciphertext. With an 8-byte
                // key and IV it starts at offset 18.
                long begin = inputStream.Position;
                long ifLength = inputStream.Length - begin;
                byte[] Binary = new byte[ifLength];

                // A missing key, a missing IV or zero bytes of ciphertext mean there is nothing to
                // decrypt, so the method starts with an empty table.
                if(
                    (b1==null)||(b2==null)||(Binary==null)
                    ||(b1.Length==0)||(b2.Length==0)||(Binary.Length==0)
                  )
                {
                    // if len have 0 then memory leak ocurror so
                    if(null!=inputStream)
                    {
                        inputStream.Close();
                    }
                    profile = new Hashtable();
                    return;
                }

                DESCryptoServiceProvider DES
                    = new DESCryptoServiceProvider();

                CryptoStream Decoder = null;

                ICryptoTransform decrypto;
                
                try
                {
                    // A wrong-sized key or IV throws here. The catch leaves Binary all zeros, so
                    // the deserialize step below fails and profile keeps its earlier contents.
                    decrypto = DES.CreateDecryptor(b1, b2);

                    Decoder = new CryptoStream(
                                        inputStream, decrypto,
                                        CryptoStreamMode.Read);

                    // Binary is sized to the ciphertext, which is at least as long as the
                    // decrypted data, so one buffer holds the whole result.
                    Decoder.Read(Binary, 0, Binary.Length);
                }
                catch {}
                finally
                {
                    if(null != Decoder)
                    {
                        // Closing the CryptoStream also closes inputStream underneath it.
                        Decoder.Close();
                    }
                }

                MemoryStream profileStream = null;
                IFormatter formatter;

                try
                {
                    profileStream = new MemoryStream(Binary);

                    formatter = new BinaryFormatter();
                    // The binder limits which type names the formatter will resolve from the
                    // stored data.
                    formatter.Binder = new ProfileBinder();

                    // If deserialization fails, the catch keeps whatever profile held before this
                    // call.
                    profile = (Hashtable)formatter.Deserialize(profileStream);
                }
                catch {}
                finally
                {
                    if(null != profileStream)
                    {
                        profileStream.Close();
                    }
                }

                string keyName = "UserName";
                string userName = Environment.UserName;
                string storedUserName = String.Empty;
                try
                {
                    storedUserName = GetProfileString(keyName);
                }
                catch {}
                
                // This check also clears the table after a failed load, because a missing UserName
                // entry reads as an empty string, which does not equal the current name.
                if(userName != storedUserName)
                {
                    profile = new Hashtable();
                    return;
                }
            }
            else
            {
                // The file path gives up silently when the file is absent, keeping the current
                // table.
                if(!File.Exists(dbName))
                {
                    return;
                }

                // The file is opened for reading with FileShare.Read, so other readers may open it
                // at the same time.
                FileStream inputStream
                    = new FileStream(
                            dbName, FileMode.Open,
                            FileAccess.Read, FileShare.Read);

                int tempLenB1;
                int tempLenB2;

                try {
                    tempLenB1 = inputStream.ReadByte();
                    b1= new byte[tempLenB1];
                    tempLenB2 = inputStream.ReadByte();
                    b2 = new byte[tempLenB2];
                } catch {}

                try {
                    inputStream.Read(b1, 0, b1.Length);
                    inputStream.Read(b2, 0, b2.Length);
                } catch {}

                long begin = inputStream.Position;
                long ifLength = inputStream.Length - begin;
                byte[] Binary = new byte[ifLength];

                if(
                    (b1==null)||(b2==null)||(Binary==null)
                    ||(b1.Length==0)||(b2.Length==0)||(Binary.Length==0)
                  )
                {
                    if(null!=inputStream)
                    {
                        inputStream.Close();
                    }
                    profile = new Hashtable();
                    return;
                }

                DESCryptoServiceProvider DES
                    = new DESCryptoServiceProvider();

                CryptoStream Decoder = null;
                ICryptoTransform decrypto;
                
                try
                {
                    decrypto = DES.CreateDecryptor(b1, b2);

                    Decoder = new CryptoStream(
                                    inputStream, decrypto,
                                    CryptoStreamMode.Read);

                    Decoder.Read(Binary, 0, Binary.Length);
                }
                catch {}
                finally
                {
                    if(null != Decoder)
                    {
                        Decoder.Close();
                    }
                    else
                    {
                        // Without a CryptoStream nothing else would close the file, so it is
                        // closed directly here.
                        inputStream.Close();
                    }
                }

                MemoryStream profileStream = null;
                IFormatter formatter;

                try
                {
                    profileStream = new MemoryStream(Binary);

                    formatter = new BinaryFormatter();
                    formatter.Binder = new ProfileBinder();

                    profile = (Hashtable)formatter.Deserialize(profileStream);
                }
                catch {}
                finally
                {
                    if(null != profileStream)
                    {
                        profileStream.Close();
                    }
                }

                string keyName = "UserName";
                string userName = Environment.UserName;
                string storedUserName = String.Empty;
                try
                {
                    storedUserName = GetProfileString(keyName);
                }
                catch {}
                
                if(userName != storedUserName)
                {
                    profile = new Hashtable();
                    return;
                }
            }
        }
            
        /// <summary>
        /// Serializes the table, encrypts it and writes it back to its row or file, replacing
        /// whatever was stored there. Call RestoreProfile first when the stored key should be
        /// reused.
        /// </summary>
        public void StoreProfile()
        {
            // フォルダ単位でユーザ名が違う場合は
            // 取得出来なかったものとして初期化して保存
            string keyName = "UserName";
            string userName = Environment.UserName;

            // The user name is stamped in before serializing, so a later RestoreProfile by the
            // same user passes its user name check.
            WriteProfileString(keyName, userName);

            IFormatter formatter;
                
            formatter = new BinaryFormatter();

            MemoryStream afterBuf = new MemoryStream();
            formatter.Serialize(afterBuf, profile);
            
            // GetBuffer returns the stream's whole internal buffer, which can be longer than the
            // serialized data. The extra bytes are encrypted along with it.
            byte[] Binary = afterBuf.GetBuffer();
            
            afterBuf.Close();
            
            // 暗号化
            DESCryptoServiceProvider DES
                = new DESCryptoServiceProvider();

            ICryptoTransform encrypto = null;
            // CreateEncryptor throws when b1 or b2 is null, for example when nothing was restored.
            // The catch then takes the provider's freshly generated key and IV.
            try {
                encrypto = DES.CreateEncryptor(b1, b2);
            } catch {
                b1 = DES.Key;
                b2 = DES.IV;
                encrypto = DES.CreateEncryptor(b1, b2);
            }

            // The encrypted layout is first written to a temporary file next to dbName so it can
            // be read back as one byte array.
            string tempName = dbName + "_temp";
            
            Stream outputStream
                = new FileStream(
                        tempName, FileMode.Create,
                        FileAccess.Write, FileShare.None);

            // Each length is stored as a single byte. DES keys and IVs are 8 bytes, which fits.
            outputStream.WriteByte((byte)b1.Length);
            outputStream.WriteByte((byte)b2.Length);

            outputStream.Write(b1, 0,  b1.Length);
            outputStream.Write(b2, 0,  b2.Length);

            CryptoStream outputCryptoStream
                = new CryptoStream(
                        outputStream, encrypto,
                        CryptoStreamMode.Write);

            outputCryptoStream.Write(Binary, 0, Binary.Length);
            
            // Closing the CryptoStream flushes the final padded block and closes the temporary
            // file.
            outputCryptoStream.Close();

            // The finished bytes are read back whole, so the database and file paths below get
            // identical content.
            outputStream
                = new FileStream(
                        tempName, FileMode.Open,
                        FileAccess.Read, FileShare.None);

            byte[] saveBinary;
            saveBinary = new byte[outputStream.Length];

            outputStream.Read(saveBinary, 0, saveBinary.Length);

            outputStream.Close();
            
            System.IO.File.Delete(tempName);

            if(this.useDatabase)
            {
                // Deleting the row first, then inserting it, replaces the row for this profile
                // name.
                this.database.deleteRecord(this.profilename);
                this.database.insertRecord(string.Empty, this.profilename, string.Empty, string.Empty, saveBinary, saveBinary.Length, Guid.Empty, Guid.NewGuid(), Guid.Empty);
            }
            else
            {
                // FileMode.Create truncates any existing profile file before writing.
                Stream fs
                    = new FileStream(
                            dbName, FileMode.Create,
                            FileAccess.Write, FileShare.None);

                fs.Write(saveBinary, 0, saveBinary.Length);
                fs.Close();
            }
        }

        // 保存したプロファイルは Hashtable と文字列・数値だけ
        // それ以外の型はファイルから作らない
        private class ProfileBinder : SerializationBinder
        {
            /// <summary>
            /// Only the full name of Hashtable is mapped to a type. Any other name throws
            /// SerializationException, which RestoreProfile's catch swallows.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if(typeName == typeof(Hashtable).FullName)
                {
                    return typeof(Hashtable);
                }
                throw new SerializationException(typeName);
            }
        }

        /// <summary>
        /// Only a stored value of exactly 1 reads as true. A missing key reads as 0, so as false.
        /// </summary>
        public bool GetProfileBool(string s1)
        {
            bool ret = false;
            int i = GetProfileInt(s1);
            if(1 == i)
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// The default goes through GetProfileInt as 1 or 0, so a missing key is written into the
        /// table with that value.
        /// </summary>
        public bool GetProfileBool(string s1, bool b)
        {
            bool ret = false;
            int iMirror = 0;
            if(true == b)
            {
                iMirror = 1;
            }
            int i = GetProfileInt(s1, iMirror);
            if(1 == i)
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Booleans are kept as the strings "1" and "0" through WriteProfileInt.
        /// </summary>
        public void WriteProfileBool(string s1, bool b)
        {
            int iMirror = 0;
            if(true == b)
            {
                iMirror = 1;
            }
            WriteProfileInt(s1, iMirror);
        }
        
        /**
         ** Integer
         */
        public int GetProfileInt(string s1)
        {
            // Values are parsed from their string form, so a stored entry that is not a number
            // throws FormatException.
            if(profile.ContainsKey(s1))
            {
                return int.Parse(profile[s1].ToString());
            }
            return 0;
        }
        
        /// <summary>
        /// On a missing key the default is added to the table as a string, so the next StoreProfile
        /// saves it too.
        /// </summary>
        public int GetProfileInt(string s1, int i)
        {
            if(profile.ContainsKey(s1))
            {
                return int.Parse(profile[s1].ToString());
            }
            profile.Add(s1, i.ToString());
            return i;
        }

        /// <summary>
        /// Integers are kept as strings. Removing and then adding an existing key replaces its
        /// value.
        /// </summary>
        public void WriteProfileInt(string s1, int i)
        {
            if(profile.ContainsKey(s1))
            {
                profile.Remove(s1);
                profile.Add(s1, i.ToString());
            }
            else
            {
                profile.Add(s1, i.ToString());
            }
        }
        
        /**
         ** String
         */
        public string GetProfileString(string s1)
        {
            // Any stored value is turned into text with ToString. A missing key gives an empty
            // string and adds nothing.
            if(profile.ContainsKey(s1))
            {
                return profile[s1].ToString();
            }
            return "";
        }
        
        /// <summary>
        /// A missing key stores the given default, so the next StoreProfile saves it.
        /// </summary>
        public string GetProfileString(string s1, string s2)
        {
            if(profile.ContainsKey(s1))
            {
                return profile[s1].ToString();
            }
            profile.Add(s1, s2);
            return s2;
        }
        
        /// <summary>
        /// Removing and then adding replaces an existing value, so a key never appears twice.
        /// </summary>
        public void WriteProfileString(string s1, string s2)
        {
            if(profile.ContainsKey(s1))
            {
                profile.Remove(s1);
                profile.Add(s1, s2);
            }
            else
            {
                profile.Add(s1, s2);
            }
        }
        
        /**
         ** ANY
         */
        public object GetProfileObject(object s1)
        {
            // Returns the stored object as is. A missing key gives null and adds nothing.
            if(profile.ContainsKey(s1))
            {
                return profile[s1];
            }
            return null;
        }

        /// <summary>
        /// A missing key stores the given default object, so the next StoreProfile saves it too.
        /// </summary>
        public object GetProfileObject(object s1, object s2)
        {
            if(profile.ContainsKey(s1))
            {
                return profile[s1];
            }
            profile.Add(s1, s2);
            return s2;
        }
        
        /// <summary>
        /// Like the other Write methods, this replaces an existing value.
        /// </summary>
        public void WriteProfileObject(object s1, object s2)
        {
            if(profile.ContainsKey(s1))
            {
                profile.Remove(s1);
                profile.Add(s1, s2);
            }
            else
            {
                profile.Add(s1, s2);
            }
        }
        
    }
}

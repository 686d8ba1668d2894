/*
 * Checks that UserModel.SaveToGlobal and LoadFromGlobal round-trip settings through the one file
 * at Globals.settingFilePath, comparing whole models by their JSON form. All tests share that
 * file, so each saves first and then reads what it wrote.
 */
using Newtonsoft.Json;
using System.IO;
using Xunit;

namespace RallaVia.Tests
{
    public class UserModelTests
    {
        [Fact]
        public void SavedSettingsLoadBackAndHideThePasswords()
        {
            UserModel model = new UserModel
            {
                MemorySizeMB = "8192",
                JREHome = TomcatLayout.StubJre,
                HttpPort = "8081",
                Password = "pg-secret-1",
                ServerType = ServerType.MSSQL,
                SqlPassword = "sql-secret-2",
                JreSetting = true,
                HttpSetting = true,
                DatabaseSetting = true,
                ShowWizard = false,
            };

            UserModel.SaveToGlobal(model);

            string file = File.ReadAllText(Globals.settingFilePath);
            Assert.DoesNotContain("secret", file);
            // Both passwords contain "secret", so neither is stored as plain text, yet the loaded
            // model serializes the same as the original, so they load back intact.
            Assert.Equal(JsonConvert.SerializeObject(model), JsonConvert.SerializeObject(UserModel.LoadFromGlobal()));
        }

        [Fact]
        public void SaveToALockedFileReportsFailure()
        {
            UserModel.SaveToGlobal(new UserModel { HttpPort = "1" });

            // FileShare.None holds the file exclusively; SaveToGlobal then returns false instead
            // of throwing, and succeeds once the stream is closed.
            using (new FileStream(Globals.settingFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.False(UserModel.SaveToGlobal(new UserModel { HttpPort = "2" }));
            }

            Assert.True(UserModel.SaveToGlobal(new UserModel { HttpPort = "2" }));
            Assert.Equal("2", UserModel.LoadFromGlobal().HttpPort);
        }

        [Fact]
        public void SettingsThatDoNotDecodeGiveTheDefaults()
        {
            UserModel.SaveToGlobal(new UserModel { HttpPort = "1" });
            // Text that does not decode makes LoadFromGlobal fall back to a fresh UserModel's
            // values.
            File.WriteAllText(Globals.settingFilePath, "not an encoded setting");

            Assert.Equal(JsonConvert.SerializeObject(new UserModel()), JsonConvert.SerializeObject(UserModel.LoadFromGlobal()));
        }

        [Fact]
        public void MemoryBelow4096ClearsTheJreSetting()
        {
            // A MemorySizeMB of 2048 is below 4096, so loading clears JreSetting and replaces the
            // memory value while keeping HttpSetting.
            UserModel.SaveToGlobal(new UserModel { MemorySizeMB = "2048", JreSetting = true, HttpSetting = true });

            UserModel loaded = UserModel.LoadFromGlobal();

            Assert.False(loaded.JreSetting);
            Assert.True(loaded.HttpSetting);
            Assert.NotEqual("2048", loaded.MemorySizeMB);
        }
    }
}

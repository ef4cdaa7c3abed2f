using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Configuration.Implementations;
using NorraRia.Datas.Databases.Users.Implementations;
using NorraRia.Models.Users;
using Xunit;

namespace BackEnd.Tests
{
    public class DatabaseStructureTests
    {
        [Fact]
        public async Task MigrationCreatesItsTablesAndAUserComesBack()
        {
            using var db = new SqlDatabase();
            var logs = new LogsRepository(db.Configuration, NullLogger<LogsRepository>.Instance);
            var structure = new UpdateDatabaseStructure(db.Configuration, NullLogger<UpdateDatabaseStructure>.Instance, logs);

            Assert.Null(await structure.UpdateDatabaseDefinitionSQLAsync());
            Assert.Equal(1, db.Execute("SELECT COUNT(*) FROM sys.tables WHERE name = 'RecordSetCache'"));

            var users = new TVTUserRepository(db.Configuration, NullLogger<TVTUserRepository>.Instance);
            var user = new TVTUser { Name = "mcurie", email = "marie@example.org", Admin = 1 };
            Assert.True(await users.AddUserAsync(user, 1));

            var read = await users.GetUserByIdAsync(user.Compteur);
            Assert.NotNull(read);
            Assert.Equal("marie@example.org", read!.email);
            Assert.Equal("mcurie", read.Name);
            Assert.Equal(1, read.Admin);
            Assert.Equal(user.Compteur, (await users.GetUserByNameAsync("mcurie"))?.Compteur);
        }
    }
}

/*
 * A minimal Entity Framework entity and context that can open a set of Test rows over a supplied
 * database connection.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RallaVia.DbModel
{
    class Test
    {
        public long Id { get; set; }
        public string Field { get; set; }
    }

    class TestDbContext : System.Data.Entity.DbContext
    {
        public System.Data.Entity.DbSet<Test> TestSet { get; set; }
        
        public TestDbContext() { }
        /// <summary>
        /// Passing true makes the context own conn, so disposing the context also disposes that
        /// connection.
        /// </summary>
        public TestDbContext(System.Data.Common.DbConnection conn) : base(conn, true) { }
    }
}

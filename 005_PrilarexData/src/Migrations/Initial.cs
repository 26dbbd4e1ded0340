#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata;

#nullable disable

namespace Prilarex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PrilarexDb))]
    [Migration("20261021065127_Initial")]
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        // The first commit holds this migration without its operations; the schema is to come
        // with its own issue, so Up is written empty rather than guessed.
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}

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
    }
}

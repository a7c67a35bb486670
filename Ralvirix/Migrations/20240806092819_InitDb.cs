/*
 * Creates the initial Firebird schema of four tables (Jobs, Packages, ServerInfo and Terminals)
 * and removes them again when the migration is reverted. The EF Core migrations runner calls Up
 * and Down. BuildTargetModel in the other half of this partial class records the model these
 * tables must match, so a change on one side needs the same change on the other. Every string
 * column except Terminals.Id is BLOB SUB_TYPE TEXT, and no table declares a foreign key, so rows
 * in one table are never checked against another.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Ralvirix.Migrations
{
    /// <inheritdoc />
    public partial class InitDb : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Firebird identity annotation makes the database fill Id, so inserts omit it and
            // EF reads the generated value back. TerminalId is nullable, unbounded text with no
            // constraint tying it to Terminals.Id (which is VARCHAR(20)), so the database accepts
            // any value here. UserId, ProjectId and State are NOT NULL integers, so every job row
            // must carry all three.
            migrationBuilder.CreateTable(
                name: "Jobs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Fb:ValueGenerationStrategy", FirebirdSql.EntityFrameworkCore.Firebird.Metadata.FbValueGenerationStrategy.IdentityColumn),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    TerminalId = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    Accounting = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key, and this migration creates no other index or unique
                    // constraint on Jobs.
                    table.PrimaryKey("PK_Jobs", x => x.Id);
                });

            // All six text columns are NOT NULL, matching IsRequired in the model. Saving a
            // package with any of them null is therefore rejected by the database as well as by
            // EF.
            migrationBuilder.CreateTable(
                name: "Packages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Fb:ValueGenerationStrategy", FirebirdSql.EntityFrameworkCore.Firebird.Metadata.FbValueGenerationStrategy.IdentityColumn),
                    Scope = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: false),
                    ServiceUrlPrefix = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: false),
                    FennoNoUrl = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: false),
                    ServiceRegistryReference = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: false),
                    ClientId = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: false),
                    Secret = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is unique, so two packages may share the same Scope, ClientId or any
                    // other value.
                    table.PrimaryKey("PK_Packages", x => x.Id);
                });

            // Projects and SslPort map to non-nullable CLR types and are created NOT NULL, so
            // every row carries them. The four text columns may be null.
            migrationBuilder.CreateTable(
                name: "ServerInfo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Fb:ValueGenerationStrategy", FirebirdSql.EntityFrameworkCore.Firebird.Metadata.FbValueGenerationStrategy.IdentityColumn),
                    Name = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    Version = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    Currency = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    Projects = table.Column<bool>(type: "BOOLEAN", nullable: false),
                    SslPort = table.Column<int>(type: "INTEGER", nullable: false),
                    GroupsDelimiter = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // With only an identity key and no other constraint, nothing in the schema
                    // limits how many ServerInfo rows exist.
                    table.PrimaryKey("PK_ServerInfo", x => x.Id);
                });

            // Stores Terminal and RalvirixTerminal rows together, told apart by Discriminator,
            // with the owned types flattened into prefixed columns. Columns of an optional owned
            // object allow NULL even for non-nullable CLR types, so the absence of that object can
            // be stored. For example, TerminalModel is required, so TerminalModel_IdleTimeout is
            // NOT NULL, but Smtp is optional, so TerminalModel_Smtp_Port is nullable. Names longer
            // than 31 characters are cut to 30 plus '~'. A second name that cuts to the same text
            // gets '~1' instead: CommunityRead gives TerminalModel_SnmpProfile_Comm~, and
            // CommunityWrite gives TerminalModel_SnmpProfile_Com~1.
            migrationBuilder.CreateTable(
                name: "Terminals",
                columns: table => new
                {
                    Id = table.Column<string>(type: "VARCHAR(20)", maxLength: 20, nullable: false),
                    TerminalModel_PrinterId = table.Column<int>(type: "INTEGER", nullable: false),
                    TerminalModel_ServerAddress = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_AdminUsername = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_AdminPassword = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_LoginMethod = table.Column<int>(type: "INTEGER", nullable: false),
                    TerminalModel_LoginMethodSimple = table.Column<int>(type: "INTEGER", nullable: false),
                    TerminalModel_GuestLogin = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_IdleTimeout = table.Column<int>(type: "INTEGER", nullable: false),
                    TerminalModel_PrinterAddress = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_PrinterSerialNum = table.Column<string>(name: "TerminalModel_PrinterSerialNum~", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_Smtp_Address = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_Smtp_Port = table.Column<int>(type: "INTEGER", nullable: true),
                    TerminalModel_Smtp_Security = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_Smtp_Timeout = table.Column<int>(type: "INTEGER", nullable: true),
                    TerminalModel_Smtp_MaxEmailSize = table.Column<int>(type: "INTEGER", nullable: true),
                    TerminalModel_Smtp_SenderAddre = table.Column<string>(name: "TerminalModel_Smtp_SenderAddre~", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_SnmpProfile_Vers = table.Column<int>(name: "TerminalModel_SnmpProfile_Vers~", type: "INTEGER", nullable: true),
                    TerminalModel_SnmpProfile_Comm = table.Column<string>(name: "TerminalModel_SnmpProfile_Comm~", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_SnmpProfile_Com1 = table.Column<string>(name: "TerminalModel_SnmpProfile_Com~1", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_SnmpProfile_User = table.Column<string>(name: "TerminalModel_SnmpProfile_User~", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_SnmpProfile_Aut1 = table.Column<string>(name: "TerminalModel_SnmpProfile_Aut~1", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_SnmpProfile_Auth = table.Column<string>(name: "TerminalModel_SnmpProfile_Auth~", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_SnmpProfile_Pri1 = table.Column<string>(name: "TerminalModel_SnmpProfile_Pri~1", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_SnmpProfile_Priv = table.Column<string>(name: "TerminalModel_SnmpProfile_Priv~", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_SnmpProfile_Cont = table.Column<string>(name: "TerminalModel_SnmpProfile_Cont~", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_NumericKeyboard = table.Column<bool>(type: "BOOLEAN", nullable: false),
                    TerminalModel_Ftp_Username = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_Ftp_Pwd = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_IpFilters = table.Column<bool>(type: "BOOLEAN", nullable: false),
                    TerminalModel_FaxModule = table.Column<bool>(type: "BOOLEAN", nullable: false),
                    TerminalModel_LanguageSelection = table.Column<bool>(type: "BOOLEAN", nullable: false),
                    TerminalModel_Model = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_LocalSpool_Enabl = table.Column<bool>(name: "TerminalModel_LocalSpool_Enabl~", type: "BOOLEAN", nullable: true),
                    TerminalModel_LocalSpool_Delet = table.Column<int>(name: "TerminalModel_LocalSpool_Delet~", type: "INTEGER", nullable: true),
                    TerminalModel_LocalSpool_Follo = table.Column<bool>(name: "TerminalModel_LocalSpool_Follo~", type: "BOOLEAN", nullable: true),
                    TerminalModel_OfflineLogin_Ena = table.Column<bool>(name: "TerminalModel_OfflineLogin_Ena~", type: "BOOLEAN", nullable: true),
                    TerminalModel_OfflineLogin_Del = table.Column<int>(name: "TerminalModel_OfflineLogin_Del~", type: "INTEGER", nullable: true),
                    TerminalModel_OfflineLogin_Syn = table.Column<bool>(name: "TerminalModel_OfflineLogin_Syn~", type: "BOOLEAN", nullable: true),
                    TerminalModel_OfflineLogin_Sy1 = table.Column<int>(name: "TerminalModel_OfflineLogin_Sy~1", type: "INTEGER", nullable: true),
                    TerminalModel_KeepPrintingAfte = table.Column<bool>(name: "TerminalModel_KeepPrintingAfte~", type: "BOOLEAN", nullable: false),
                    TerminalModel_PrintAllAfterLog = table.Column<bool>(name: "TerminalModel_PrintAllAfterLog~", type: "BOOLEAN", nullable: false),
                    TerminalModel_VendorSpecificPa = table.Column<string>(name: "TerminalModel_VendorSpecificPa~", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_LoginMethodDefau = table.Column<int>(name: "TerminalModel_LoginMethodDefau~", type: "INTEGER", nullable: false),
                    TerminalModel_GuestLoginScreen = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    TerminalModel_PackageUrl = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    Capabilities_BuildDate = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    Capabilities_FwVersion = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    Capabilities_JobArchiving = table.Column<bool>(type: "BOOLEAN", nullable: true),
                    Capabilities_Coverage = table.Column<bool>(type: "BOOLEAN", nullable: true),
                    Capabilities_PanelScanSenderSet = table.Column<bool>(type: "BOOLEAN", nullable: true),
                    Capabilities_PanelScanStartDat = table.Column<string>(name: "Capabilities_PanelScanStartDat~", type: "BLOB SUB_TYPE TEXT", nullable: true),
                    Capabilities_DownloadLogs = table.Column<bool>(type: "BOOLEAN", nullable: true),
                    Capabilities_ServerLogout = table.Column<bool>(type: "BOOLEAN", nullable: true),
                    PlatformInfoSerialized = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    Discriminator = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is also the key of every owned type mapped into this table, so each row
                    // holds one terminal with at most one of each owned object. Anonymous member
                    // names such as TerminalModel_SnmpProfile_Com1 only label columns inside this
                    // builder. The name: argument is what the database actually receives.
                    table.PrimaryKey("PK_Terminals", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting drops all four tables together with every row in them. No table references
            // another, so this drop order carries no dependency.
            migrationBuilder.DropTable(
                name: "Jobs");

            migrationBuilder.DropTable(
                name: "Packages");

            migrationBuilder.DropTable(
                name: "ServerInfo");

            // Jobs holds no foreign key to Terminals, so Terminals could be dropped at any point
            // in this sequence without failing.
            migrationBuilder.DropTable(
                name: "Terminals");
        }
    }
}

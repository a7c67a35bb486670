using System;
using FirebirdSql.EntityFrameworkCore.Firebird.Metadata;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Ralvirix.Core;
using Ralvirix.Core.Database;

#nullable disable

namespace Ralvirix.Migrations
{
    [DbContext(typeof(RalvirixDatabaseContext))]
    [Migration("20240806092819_InitDb")]
    partial class InitDb
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("Fb:ValueGenerationStrategy", FbValueGenerationStrategy.IdentityColumn)
                .HasAnnotation("ProductVersion", "6.0.24")
                .HasAnnotation("Relational:MaxIdentifierLength", 31);

            modelBuilder.Entity("Core.Database.Model.Job", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasAnnotation("Fb:ValueGenerationStrategy", FbValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Accounting")
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<int>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TerminalId")
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<int>("UserId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Jobs");
                });

            modelBuilder.Entity("Core.Database.Model.Package", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasAnnotation("Fb:ValueGenerationStrategy", FbValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("ClientId")
                        .IsRequired()
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<string>("FennoNoUrl")
                        .IsRequired()
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<string>("Scope")
                        .IsRequired()
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<string>("Secret")
                        .IsRequired()
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<string>("ServiceRegistryReference")
                        .IsRequired()
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<string>("ServiceUrlPrefix")
                        .IsRequired()
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.HasKey("Id");

                    b.ToTable("Packages");
                });

            modelBuilder.Entity("Core.Database.Model.ServerInfo", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasAnnotation("Fb:ValueGenerationStrategy", FbValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Currency")
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<string>("GroupsDelimiter")
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<bool>("Projects")
                        .HasColumnType("BOOLEAN");

                    b.Property<int>("SslPort")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Version")
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.HasKey("Id");

                    b.ToTable("ServerInfo");
                });

            modelBuilder.Entity("Core.Database.Model.Terminal", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(20)
                        .HasColumnType("VARCHAR(20)");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<string>("PlatformInfoSerialized")
                        .HasColumnType("BLOB SUB_TYPE TEXT");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Terminals");

                    b.HasDiscriminator<string>("Discriminator").HasValue("Terminal");
                });

            modelBuilder.Entity("Ralvirix.Core.RalvirixTerminal", b =>
                {
                    b.HasBaseType("Core.Database.Model.Terminal");

                    b.HasDiscriminator().HasValue("RalvirixTerminal");
                });

            modelBuilder.Entity("Core.Database.Model.Terminal", b =>
                {
                    b.OwnsOne("Core.Controllers.DTOs.CapabilitiesDto", "Capabilities", b1 =>
                        {
                            b1.Property<string>("TerminalId")
                                .HasColumnType("VARCHAR(20)");

                            b1.Property<string>("BuildDate")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<bool>("Coverage")
                                .HasColumnType("BOOLEAN");

                            b1.Property<bool>("DownloadLogs")
                                .HasColumnType("BOOLEAN");

                            b1.Property<string>("FwVersion")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<bool>("JobArchiving")
                                .HasColumnType("BOOLEAN");

                            b1.Property<bool>("PanelScanSenderSet")
                                .HasColumnType("BOOLEAN");

                            b1.Property<string>("PanelScanStartDateTimeFormat")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<bool>("ServerLogout")
                                .HasColumnType("BOOLEAN");

                            b1.HasKey("TerminalId");

                            b1.ToTable("Terminals");

                            b1.WithOwner()
                                .HasForeignKey("TerminalId");
                        });

                    b.OwnsOne("Core.Database.Model.TerminalModel", "TerminalModel", b1 =>
                        {
                            b1.Property<string>("TerminalId")
                                .HasColumnType("VARCHAR(20)");

                            b1.Property<string>("AdminPassword")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<string>("AdminUsername")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<bool>("FaxModule")
                                .HasColumnType("BOOLEAN");

                            b1.Property<string>("GuestLogin")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<string>("GuestLoginScreen")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<int>("IdleTimeout")
                                .HasColumnType("INTEGER");

                            b1.Property<bool>("IpFilters")
                                .HasColumnType("BOOLEAN");

                            b1.Property<bool>("KeepPrintingAfterLogout")
                                .HasColumnType("BOOLEAN");

                            b1.Property<bool>("LanguageSelection")
                                .HasColumnType("BOOLEAN");

                            b1.Property<int>("LoginMethod")
                                .HasColumnType("INTEGER");

                            b1.Property<int>("LoginMethodDefault")
                                .HasColumnType("INTEGER");

                            b1.Property<int>("LoginMethodSimple")
                                .HasColumnType("INTEGER");

                            b1.Property<string>("Model")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<bool>("NumericKeyboard")
                                .HasColumnType("BOOLEAN");

                            b1.Property<string>("PackageUrl")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<bool>("PrintAllAfterLogin")
                                .HasColumnType("BOOLEAN");

                            b1.Property<string>("PrinterAddress")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<int>("PrinterId")
                                .HasColumnType("INTEGER");

                            b1.Property<string>("PrinterSerialNumber")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<string>("ServerAddress")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.Property<string>("VendorSpecificParams")
                                .HasColumnType("BLOB SUB_TYPE TEXT");

                            b1.HasKey("TerminalId");

                            b1.ToTable("Terminals");

                            b1.WithOwner()
                                .HasForeignKey("TerminalId");

                            b1.OwnsOne("Core.Database.Model.TerminalFtp", "Ftp", b2 =>
                                {
                                    b2.Property<string>("TerminalModelTerminalId")
                                        .HasColumnType("VARCHAR(20)");

                                    b2.Property<string>("Pwd")
                                        .HasColumnType("BLOB SUB_TYPE TEXT");

                                    b2.Property<string>("Username")
                                        .HasColumnType("BLOB SUB_TYPE TEXT");

                                    b2.HasKey("TerminalModelTerminalId");

                                    b2.ToTable("Terminals");

                                    b2.WithOwner()
                                        .HasForeignKey("TerminalModelTerminalId");
                                });

                            b1.OwnsOne("Core.Database.Model.TerminalLocalSpool", "LocalSpool", b2 =>
                                {
                                    b2.Property<string>("TerminalModelTerminalId")
                                        .HasColumnType("VARCHAR(20)");

                                    b2.Property<int>("DeleteTimeout")
                                        .HasColumnType("INTEGER");

                                    b2.Property<bool>("Enabled")
                                        .HasColumnType("BOOLEAN");

                                    b2.Property<bool>("FollowMe")
                                        .HasColumnType("BOOLEAN");

                                    b2.HasKey("TerminalModelTerminalId");

                                    b2.ToTable("Terminals");

                                    b2.WithOwner()
                                        .HasForeignKey("TerminalModelTerminalId");
                                });

                            b1.OwnsOne("Core.Database.Model.TerminalOfflineLogin", "OfflineLogin", b2 =>
                                {
                                    b2.Property<string>("TerminalModelTerminalId")
                                        .HasColumnType("VARCHAR(20)");

                                    b2.Property<int?>("DeleteTimeout")
                                        .HasColumnType("INTEGER");

                                    b2.Property<bool?>("Enabled")
                                        .HasColumnType("BOOLEAN");

                                    b2.HasKey("TerminalModelTerminalId");

                                    b2.ToTable("Terminals");

                                    b2.WithOwner()
                                        .HasForeignKey("TerminalModelTerminalId");

                                    b2.OwnsOne("Core.Database.Model.TerminalOfflineLoginSync", "Sync", b3 =>
                                        {
                                            b3.Property<string>("TerminalOfflineLoginTerminalModelTerminalId")
                                                .HasColumnType("VARCHAR(20)");

                                            b3.Property<bool?>("Enabled")
                                                .HasColumnType("BOOLEAN");

                                            b3.Property<int?>("SyncInterval")
                                                .HasColumnType("INTEGER")
                                                .HasColumnName("TerminalModel_OfflineLogin_Sy~1");

                                            b3.HasKey("TerminalOfflineLoginTerminalModelTerminalId");

                                            b3.ToTable("Terminals");

                                            b3.WithOwner()
                                                .HasForeignKey("TerminalOfflineLoginTerminalModelTerminalId");
                                        });

                                    b2.Navigation("Sync");
                                });

                            b1.OwnsOne("Core.Database.Model.TerminalSmtpConfiguration", "Smtp", b2 =>
                                {
                                    b2.Property<string>("TerminalModelTerminalId")
                                        .HasColumnType("VARCHAR(20)");

                                    b2.Property<string>("Address")
                                        .HasColumnType("BLOB SUB_TYPE TEXT");

                                    b2.Property<int>("MaxEmailSize")
                                        .HasColumnType("INTEGER");

                                    b2.Property<int>("Port")
                                        .HasColumnType("INTEGER");

                                    b2.Property<string>("Security")
                                        .HasColumnType("BLOB SUB_TYPE TEXT");

                                    b2.Property<string>("SenderAddress")
                                        .HasColumnType("BLOB SUB_TYPE TEXT");

                                    b2.Property<int>("Timeout")
                                        .HasColumnType("INTEGER");

                                    b2.HasKey("TerminalModelTerminalId");

                                    b2.ToTable("Terminals");

                                    b2.WithOwner()
                                        .HasForeignKey("TerminalModelTerminalId");
                                });

                            b1.OwnsOne("Core.Database.Model.TerminalSnmpProfileConfiguration", "SnmpProfile", b2 =>
                                {
                                    b2.Property<string>("TerminalModelTerminalId")
                                        .HasColumnType("VARCHAR(20)");

                                    b2.Property<string>("AuthPassword")
                                        .HasColumnType("BLOB SUB_TYPE TEXT");

                                    b2.Property<string>("AuthProtocol")
                                        .HasColumnType("BLOB SUB_TYPE TEXT")
                                        .HasColumnName("TerminalModel_SnmpProfile_Aut~1");

                                    b2.Property<string>("CommunityRead")
                                        .HasColumnType("BLOB SUB_TYPE TEXT");

                                    b2.Property<string>("CommunityWrite")
                                        .HasColumnType("BLOB SUB_TYPE TEXT")
                                        .HasColumnName("TerminalModel_SnmpProfile_Com~1");

                                    b2.Property<string>("Context")
                                        .HasColumnType("BLOB SUB_TYPE TEXT");

                                    b2.Property<string>("PrivPassword")
                                        .HasColumnType("BLOB SUB_TYPE TEXT");

                                    b2.Property<string>("PrivProtocol")
                                        .HasColumnType("BLOB SUB_TYPE TEXT")
                                        .HasColumnName("TerminalModel_SnmpProfile_Pri~1");

                                    b2.Property<string>("Username")
                                        .HasColumnType("BLOB SUB_TYPE TEXT");

                                    b2.Property<int>("Version")
                                        .HasColumnType("INTEGER");

                                    b2.HasKey("TerminalModelTerminalId");

                                    b2.ToTable("Terminals");

                                    b2.WithOwner()
                                        .HasForeignKey("TerminalModelTerminalId");
                                });

                            b1.Navigation("Ftp");

                            b1.Navigation("LocalSpool");

                            b1.Navigation("OfflineLogin")
                                .IsRequired();

                            b1.Navigation("Smtp");

                            b1.Navigation("SnmpProfile");
                        });

                    b.Navigation("Capabilities");

                    b.Navigation("TerminalModel")
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}

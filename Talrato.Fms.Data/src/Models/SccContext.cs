/*
 * Defines the Entity Framework Core context that both programs share. Dependency injection builds
 * it through the options constructor, while GetDb builds one by hand from the connection string
 * that Crypto returns. GetDb uses SQL Server when Crypto.Windows is true and MySQL otherwise.
 * OnModelCreating then adjusts the model that the DbSet properties produce: it drops the
 * TalratoDevice base type, declares the keys and one-to-one links that conventions would not
 * infer, and finally makes every string property optional.
 */
using Microsoft.EntityFrameworkCore;
using Talrato.Fms.Common;

namespace Talrato.Fms.Data.Models
{
    /// <summary>
    /// The database of both programs: SQL Server on Windows, MySQL/MariaDB elsewhere.
    /// </summary>
    public class SccContext : DbContext
    {
        public SccContext(DbContextOptions<SccContext> options) : base(options)
        {
        }

        /// <summary>
        /// A context of its own, configured as Startup configures the injected one.
        /// </summary>
        public static SccContext GetDb()
        {
            // The context returned here is not owned by any container, so the caller must dispose
            // it.
            var connection = Crypto.GetConnectionString();
            var options = new DbContextOptionsBuilder<SccContext>();
            if (Crypto.Windows)
            {
                options.UseSqlServer(connection);
            }
            else
            {
                // AutoDetect connects to the server to read its version, so GetDb throws here when
                // the database cannot be reached.
                options.UseMySql(connection, ServerVersion.AutoDetect(connection));
            }
            return new SccContext(options.Options);
        }

        public DbSet<Action> Action { get; set; }
        public DbSet<AdminGroup> AdminGroup { get; set; }
        public DbSet<AdminGroupUser> AdminGroupUser { get; set; }
        public DbSet<AdminUser> AdminUser { get; set; }
        public DbSet<AuditLog> AuditLog { get; set; }
        public DbSet<Codec> Codec { get; set; }
        public DbSet<CodecData> CodecData { get; set; }
        public DbSet<CodecSetting> CodecSetting { get; set; }
        public DbSet<CodecSupport> CodecSupport { get; set; }
        public DbSet<Csi> Csi { get; set; }
        public DbSet<Firmware> Firmware { get; set; }
        public DbSet<FirmwareBatch> FirmwareBatch { get; set; }
        public DbSet<FirmwareContent> FirmwareContent { get; set; }
        public DbSet<FirmwareTask> FirmwareTask { get; set; }
        public DbSet<LogFile> LogFile { get; set; }
        public DbSet<MercuryCertificateAuthority> MercuryCertificateAuthority { get; set; }
        public DbSet<MercuryConfig> MercuryConfig { get; set; }
        public DbSet<MercuryImage> MercuryImage { get; set; }
        public DbSet<MercuryImageContent> MercuryImageContent { get; set; }
        public DbSet<MercurySign> MercurySign { get; set; }
        public DbSet<NetBurnerTask> NetBurnerTask { get; set; }
        public DbSet<Region> Region { get; set; }
        public DbSet<Scc> Scc { get; set; }
        public DbSet<Scc5Net> Scc5Net { get; set; }
        public DbSet<SccData> SccData { get; set; }
        public DbSet<SccKey> SccKey { get; set; }
        public DbSet<SccSetting> SccSetting { get; set; }
        public DbSet<SccUpdate> SccUpdate { get; set; }
        public DbSet<Setting> Setting { get; set; }
        public DbSet<StateChange> StateChange { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Scc5Net and Csi derive from TalratoDevice, so ignoring the base type maps each of
            // them as an entity in its own right rather than as one shared hierarchy.
            modelBuilder.Ignore<TalratoDevice>();
            // The key is the pair of ids, so adding the same user to the same group twice violates
            // the key.
            modelBuilder.Entity<AdminGroupUser>().HasKey(e => new { e.AdminGroupId, e.AdminUserId });
            // Being keyless, CodecSupport rows can be queried but the context cannot track them
            // for insert, update or delete.
            modelBuilder.Entity<CodecSupport>().HasNoKey();
            // The content's own Id is also its foreign key, so a content row shares the Id of its
            // Firmware and there is at most one per firmware; MercuryImageContent below follows
            // the same pattern.
            modelBuilder.Entity<FirmwareContent>().HasOne(e => e.Firmware).WithOne(e => e.FirmwareContent)
                .HasForeignKey<FirmwareContent>(e => e.Id);
            modelBuilder.Entity<MercuryImageContent>().HasOne(e => e.MercuryImage).WithOne(e => e.MercuryImageContent)
                .HasForeignKey<MercuryImageContent>(e => e.Id);
            // Here the foreign key sits on Scc, in CertificateId, so each certificate belongs to
            // at most one Scc.
            modelBuilder.Entity<Scc>().HasOne(e => e.Certificate).WithOne(e => e.Scc)
                .HasForeignKey<Scc>(e => e.CertificateId);

            // This runs after the explicit configuration and covers every entity, so the model
            // treats every string property as optional whatever conventions had inferred.
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetProperties()).Where(p => p.ClrType == typeof(string)))
            {
                property.IsNullable = true;
            }
        }
    }
}

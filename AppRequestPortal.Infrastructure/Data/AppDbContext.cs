/*
 * Exposes the portal's tables to Entity Framework Core and adjusts its model. Every decimal is
 * stored as a double, App and ApprovalWorkflow are one-to-one, and deployment ring groups hang off
 * their ring. Three tables take their keys from code, and the winget cache holds one row per
 * package.
 */
using AppRequestPortal.Core.Entities;
using AppRequestPortal.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace AppRequestPortal.Infrastructure.Data;

/// <summary>
/// The portal's database. Keys and relationships follow the models' navigation properties.
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<App> Apps { get; set; }
    public DbSet<AppRequest> AppRequests { get; set; }
    public DbSet<RequestApproval> RequestApprovals { get; set; }
    public DbSet<ApprovalWorkflow> ApprovalWorkflows { get; set; }
    public DbSet<ApprovalStage> ApprovalStages { get; set; }
    public DbSet<WorkflowCondition> WorkflowConditions { get; set; }
    public DbSet<AppApprover> AppApprovers { get; set; }
    public DbSet<PortalSettings> PortalSettings { get; set; }
    public DbSet<CategorySetting> CategorySettings { get; set; }
    public DbSet<LicenseInfo> LicenseInfo { get; set; }
    public DbSet<AuditLog> AuditLogs { get; set; }
    public DbSet<TermsOfService> TermsOfService { get; set; }
    public DbSet<TermsAcceptance> TermsAcceptances { get; set; }
    public DbSet<VendorLicenseAcceptance> VendorLicenseAcceptances { get; set; }
    public DbSet<BotConversationReference> BotConversationReferences { get; set; }
    public DbSet<PackagingJob> PackagingJobs { get; set; }
    public DbSet<WingetPackageCache> WingetPackageCache { get; set; }
    public DbSet<AppVersionHistory> AppVersionHistories { get; set; }
    public DbSet<AppUpdateRingConfig> AppUpdateRingConfigs { get; set; }
    public DbSet<AppUpdateRing> AppUpdateRings { get; set; }
    public DbSet<AppUpdateRingGroup> AppUpdateRingGroups { get; set; }
    public DbSet<UpdateRingTemplate> UpdateRingTemplates { get; set; }
    public DbSet<UpdateDeployment> UpdateDeployments { get; set; }
    /// <summary>
    /// Ring groups have no set of their own. They enter the model through the Groups navigation and
    /// the mapping in OnModelCreating.
    /// </summary>
    public DbSet<UpdateDeploymentRing> UpdateDeploymentRings { get; set; }
    public DbSet<PackageCatalog> PackageCatalog { get; set; }
    public DbSet<CatalogSyncLog> CatalogSyncLogs { get; set; }
    public DbSet<CatalogEntry> CatalogEntries { get; set; }

    /// <summary>
    /// Applies to every decimal property of every entity, both when writing and when reading back.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // SQLite has no decimal type to sum or order by; costs are kept as REAL.
        configurationBuilder.Properties<decimal>().HaveConversion<double>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // HasForeignKey<ApprovalWorkflow> makes the workflow the dependent side holding AppId. A
        // one-to-one pair of navigations can't settle that side by itself.
        modelBuilder.Entity<App>()
            .HasOne(a => a.ApprovalWorkflow)
            .WithOne(w => w.App)
            .HasForeignKey<ApprovalWorkflow>(w => w.AppId);

        // DeploymentRingId doesn't match the key name that convention looks for on the Ring
        // navigation. Without this mapping, EF Core would add a shadow key column instead of using
        // it.
        modelBuilder.Entity<UpdateDeploymentRingGroup>()
            .HasOne(g => g.Ring)
            .WithMany(r => r.Groups)
            .HasForeignKey(g => g.DeploymentRingId);

        // These keys keep the value set in code instead of one made by the database. For
        // VendorLicenseAcceptance that is the default 1, so a second insert with Id 1 fails on the
        // key rather than adding a row.
        modelBuilder.Entity<LicenseInfo>().Property(l => l.Id).ValueGeneratedNever();
        modelBuilder.Entity<PortalSettings>().Property(s => s.Id).ValueGeneratedNever();
        modelBuilder.Entity<VendorLicenseAcceptance>().Property(v => v.Id).ValueGeneratedNever();
        // Saving a second row with an existing PackageId fails on this index.
        modelBuilder.Entity<WingetPackageCache>().HasIndex(p => p.PackageId).IsUnique();
    }
}

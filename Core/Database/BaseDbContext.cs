/*
 * Abstract EF Core context exposing the package, server info, terminal and job tables; concrete
 * providers subclass it and pass their options through.
 */
using Core.Database.Model;
using Microsoft.EntityFrameworkCore;

namespace Core.Database;

public abstract class BaseDbContext : DbContext
{
    public DbSet<Package> Packages { get; set; }
    public DbSet<ServerInfo> ServerInfo { get; set; }
    public DbSet<Terminal> Terminals { get; set; }
    public DbSet<Job> Jobs { get; set; }
    
    protected BaseDbContext() : base()
    {
    }
    protected BaseDbContext(DbContextOptions options) : base(options)
    {
    }
}

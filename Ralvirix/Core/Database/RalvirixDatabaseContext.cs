using System.Collections.Generic;
using Core.Database;
using Core.Database.Model;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Ralvirix.Core.Database
{
    public class RalvirixDatabaseContext : BaseDbContext
    {
        public RalvirixDatabaseContext(DbContextOptions options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Maps RalvirixTerminal into the model so that the terminals RalvirixTerminalManager
            // creates can be stored and loaded.
            modelBuilder.Entity<RalvirixTerminal>();
            // The VendorSpecificParams dictionary is stored as one JSON text column. Changing the
            // serialisation changes what existing rows must contain.
            modelBuilder.Entity<Terminal>().OwnsOne(terminal => terminal.TerminalModel, model =>
                model.Property(terminalModel => terminalModel.VendorSpecificParams).HasConversion(
                    value => JsonConvert.SerializeObject(value),
                    json => JsonConvert.DeserializeObject<Dictionary<string, string>>(json)));
        }
    }
}

using Core.Controllers.DTOs;
using Core.Core;
using Core.Database.Model;
using Ralvirix.Core;

namespace Program.Tests;

public class RalvirixRulesTests
{
    /// <summary>
    /// Exposes the protected GetPjlCommands. Null goes to the base, and only GetPjlCommands is
    /// called.
    /// </summary>
    private sealed class PjlJobManager : RalvirixJobManager
    {
        public PjlJobManager() : base(null)
        {
        }

        public List<string> Commands(int jobId, JobStartDto jobStart) => GetPjlCommands(jobId, jobStart);
    }

    [Fact]
    public void PjlCommands_CarryTheBase36AccountingCodeOfJobUserAndProject()
    {
        var commands = new PjlJobManager().Commands(12345, new JobStartDto
        {
            User = new UserDto { Id = 42 },
            Job = new JobDto { ProjectId = 0 }
        });

        // 12345 is 9IX, user 42 is 16 and project 0 is 0. The same code is used for billing and
        // for the user name.
        Assert.Equal(new[]
        {
            "@PJL SET BILLINGCODE = \"FennoNo_9IX_16_0\"",
            "@PJL SET AUTHENTICATIONUSERNAME = \"FennoNo_9IX_16_0\"",
            "@PJL SET AUTHENTICATIONENCRYPTSETTING = 0"
        }, commands);
        Assert.Equal(12345, Base36.BaseToLong("9IX"));
        // 36^10 is the smallest value with 11 digits.
        Assert.Equal("10000000000", Base36.LongToBase(3656158440062976)); // 36^10
        // long.MaxValue, the largest value, takes 13 digits.
        Assert.Equal("1Y2P0IJ32E8E7", Base36.LongToBase(long.MaxValue));
    }

    [Fact]
    public void VendorSpecificParams_AreParsedWithDefaultsForMissingOrInvalidValues()
    {
        var terminal = new RalvirixTerminal
        {
            TerminalModel = new TerminalModel
            {
                VendorSpecificParams = new Dictionary<string, string>
                {
                    ["customOptions"] = "Pja, edu, unknown",
                    ["logDebug"] = "true",
                    ["discardJobs"] = "yes",
                    ["jobAccounting"] = "7",
                    ["adminPin"] = "1234"
                }
            }
        };

        // Names are matched regardless of case and spaces. The unknown name is dropped without
        // failing the rest.
        Assert.Equal(CustomOptions.Pja | CustomOptions.Edu, terminal.CustomOptions);
        Assert.True(terminal.LogDebug);
        // "yes" is not a boolean, so the default false applies.
        Assert.False(terminal.DiscardJobs);
        // 7 is treated as invalid and falls back to Disabled.
        Assert.Equal(JobAccounting.Disabled, terminal.JobAccounting);
        Assert.Equal("1234", terminal.AdminPin);
        // A key that is absent gives null, not an empty value.
        Assert.Null(terminal.AppList);
    }
}

using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BrameRix.Data.DatabaseMigrationFunctions
{
    //ServiceProvider variable cannot be context.GetService<..>() as context does not store the service provider object out of the box
    public delegate Task<bool> MigrationFunction(BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger);
}

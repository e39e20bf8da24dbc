using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Infrastructure.Data;

namespace NetMon.Infrastructure;

public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// Registers persistence on PostgreSQL (connection string <c>ConnectionStrings:NetMon</c>), the
    /// repositories and the unit of work, all scoped so they share one <see cref="NetMonDbContext"/>
    /// per scope, and the security and platform services.
    /// </summary>
    public static IServiceCollection AddNetMonInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("NetMon")
            ?? throw new InvalidOperationException("The connection string ConnectionStrings:NetMon is not configured.");
        services.AddDbContext<NetMonDbContext>(options => options.UseNpgsql(connectionString));

        services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
        services.AddScoped<IRepository<MaintenanceWindow>, MaintenanceWindowRepository>();
        services.AddScoped<IUnitOfWork, UnitOfWork>();

        return services;
    }
}

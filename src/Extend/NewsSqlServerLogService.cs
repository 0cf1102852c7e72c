/*
 * Subclasses the SQL Server log service, passing its repository and HTTP context accessor to the
 * base constructor and keeping its own copies; it adds no behavior.
 */
using Microsoft.AspNetCore.Http;
using GALREVAN.Framework.Logging.Providers.SqlServer;

namespace GALREVAN.News.Business.Extend
{
    public class NewsSqlServerLogService : SqlServerLogService
    {
        private readonly ISqlServerLogRepository _sqlServerLogRepository;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public NewsSqlServerLogService(ISqlServerLogRepository sqlServerLogRepository, IHttpContextAccessor httpContextAccessor) : base(sqlServerLogRepository, httpContextAccessor)
        {
            _sqlServerLogRepository = sqlServerLogRepository;
            _httpContextAccessor = httpContextAccessor;
        }
    }
}

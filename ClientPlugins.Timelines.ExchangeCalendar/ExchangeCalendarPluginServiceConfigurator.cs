/*
 * Registers the plugin's services with the dependency injection container. The loader, fetcher,
 * calendar service, authentication, data access and credentials are singletons that share one
 * instance for the container's lifetime. The add-timeline view model is transient, so each request
 * for it creates a new instance.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
#pragma warning disable CS1591

    /// <summary>
    /// Configures services for ExchangeCalendar
    /// </summary>
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {

            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<Office365CalendarService>();
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<Office365Credentials>();
        }
    }
}

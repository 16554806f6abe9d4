/*
 * Builds and runs a systemd-aware generic host whose configuration comes from environment
 * variables plus a JSON file named by the first argument. It registers the change-state store as a
 * singleton and binds the API and Aquarius option sections. It also sets up an in-memory Quartz
 * scheduler with a repeating changes job and an hourly job. Timestamp-only equality for time
 * series values is defined here as well.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using RenleLio.Aquarius.DataSync.Config;
using RenleLio.Aquarius.DataSync.DTO;
using RenleLio.Aquarius.DataSync.Jobs;
using Quartz;

namespace RenleLio.Aquarius.DataSync;

public class Program
{
    public static void Main(string[] args)
    {
        var cancellationTokenSource = new CancellationTokenSource();
        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            cancellationTokenSource.Cancel();
        };


        CreateHostBuilder(args).Build().Run();
    }

    public static IConfigurationBuilder ConfigureConfigurationBuilder(string[] args, IConfigurationBuilder? configurationBuilder = null)
    {
        if (configurationBuilder == null) configurationBuilder = new ConfigurationBuilder();

        // The JSON file is added last, so its keys override environment variables of the same
        // name. With no arguments, args[0] throws.
        configurationBuilder
            .AddEnvironmentVariables()
            .AddJsonFile(args[0]);

        return configurationBuilder;
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseSystemd()
            .ConfigureAppConfiguration(builder => ConfigureConfigurationBuilder(args, builder))
            .ConfigureServices((hostContext, services) =>
            {
                services.AddSingleton<ChangesSince>();
                services.Configure<List<APIConfiguration>>(hostContext.Configuration.GetSection("APIConfiguration"));
                services.Configure<AquariusConfiguration>(hostContext.Configuration.GetSection("AquariusConfiguration"));

                // Read once at startup and used as the number of minutes between runs of the
                // changes job.
                int pollInterval = hostContext.Configuration.GetValue<int>("AquariusConfiguration:PollInterval");

                services.AddQuartz(q =>
                {
                    // base Quartz scheduler, job and trigger configuration
                    q.SchedulerName = "RenleLio Edge Scheduler";

                    q.UseMicrosoftDependencyInjectionJobFactory();
                    q.UseSimpleTypeLoader();
                    // Schedules are held only in memory, so they are rebuilt from this code at
                    // each start.
                    q.UseInMemoryStore();
                    q.UseDefaultThreadPool(tp => tp.MaxConcurrency = 10);

                    q.ScheduleJob<ChangesJob>(trigger => trigger.WithIdentity("ChangesJob", "EI")
                        .StartNow()
                        .WithSimpleSchedule(x => x.WithInterval(TimeSpan.FromMinutes(pollInterval)).RepeatForever()));

                    // Quartz cron with a leading seconds field: fires at second 0, minute 0 of
                    // every hour.
                    q.ScheduleJob<HourlyJob>(trigger => trigger.WithIdentity("HourlyJob", "EI")
                        .WithCronSchedule("0 0 * * * ?"));
                });

                services.AddQuartzHostedService(options =>
                {
                    // when shutting down wait for jobs to complete
                    options.WaitForJobsToComplete = true;
                });
            });
}

internal class TimeSeriesEqualityComparer : IEqualityComparer<TimeSeriesValue>
{
    public bool Equals(TimeSeriesValue? x, TimeSeriesValue? y)
    {
        // Values are equal when their timestamps match, whatever their other fields. Two nulls
        // compare equal; one null does not.
        return x?.TimeStamp == y?.TimeStamp;
    }

    public int GetHashCode(TimeSeriesValue obj)
    {
        return obj.TimeStamp.GetHashCode();
    }
} 

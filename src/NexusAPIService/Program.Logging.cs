using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using System;
using System.Diagnostics;
using System.IO;

namespace NexusAPIService
{
    /// <summary>
    /// Точка входа программы
    /// </summary>
    public partial class Program
    {
        #region Serilog

        /// <summary>
        /// Конфигурация Serilog
        /// </summary>
        /// <param name="args">Аргументы запуска программ</param>
        private static void ConfigureSerilog(string[] args)
        {
            // Builds the global logger. Must run before anything logs, because the file sink path
            // depends on the working directory set in the static constructor, and the database
            // check below can end the process before the SQL sink exists.
            var configuration = new LoggerConfiguration();

            //минимальный уровень логирования
            configuration.MinimumLevel.ControlledBy(GetLoggingLevel(args));

            //обогощение контекстом
            configuration.Enrich.FromLogContext();

            //переопределяем уровни для сук микрософта, чтобы не засерали уже и так неумещающиеся логи
            configuration
                .MinimumLevel.Override("Microsoft.AspNetCore.Hosting.Diagnostics", LogEventLevel.Error)
                .MinimumLevel.Override("Microsoft.AspNetCore.Mvc.Infrastructure", LogEventLevel.Error)
                .MinimumLevel.Override("Microsoft.AspNetCore.Routing", LogEventLevel.Error)
                .MinimumLevel.Override("Microsoft.AspNetCore.StaticFiles", LogEventLevel.Error);

            //конфигурируем директорию для сохранения логов
            configuration.WriteTo.File
            (
                Directory.GetCurrentDirectory() + @"\Logs\log.txt",
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Hour,
                rollOnFileSizeLimit: false,
                fileSizeLimitBytes: 1 * 1024 * 1024 * 1024, /* 1 ГБ */
                retainedFileCountLimit: 31
            );

            //Если режим приложения - приложение, то он еще выводит логирование в консоль в цвете
            if (Environment.UserInteractive)
            {
                // SelfLog reports Serilog's own sink failures, such as a failing SQL write. It is
                // only visible when a console is attached.
                Serilog.Debugging.SelfLog.Enable(Console.Out);
                configuration.WriteTo.Console(outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}", theme: AnsiConsoleTheme.Code);
            }

            //проверяем подключение к ШД, при неудаче программа завершит работу
            if (!ApiHelper.TestDatabaseConnection()) Environment.Exit(-1);

            //конфигурируем запись ошибок в ШД (записывает только поля Message и Level и нужно обогощение писать ошибки в одной модели)

            var columnOptions = new Serilog.Sinks.MSSqlServer.ColumnOptions();//конфигурируем колонки

            //исключаем колонки
            columnOptions.Store.Remove(Serilog.Sinks.MSSqlServer.StandardColumn.Properties);
            // With Properties and MessageTemplate removed, the table keeps only the standard
            // message, level, timestamp and exception columns plus the three extra columns below.
            // Enriched properties are lost unless they map to those columns.
            columnOptions.Store.Remove(Serilog.Sinks.MSSqlServer.StandardColumn.MessageTemplate);

            //добавляем пользовательские колонки
            columnOptions.AdditionalColumns = new System.Collections.Generic.List<Serilog.Sinks.MSSqlServer.SqlColumn>()
                {
                    new Serilog.Sinks.MSSqlServer.SqlColumn { ColumnName = "ProgrammName", DataType = System.Data.SqlDbType.NVarChar,  AllowNull = true, DataLength = 300},
                    new Serilog.Sinks.MSSqlServer.SqlColumn { ColumnName = "HostName", DataType = System.Data.SqlDbType.NVarChar,  AllowNull = true, DataLength = 50},
                    new Serilog.Sinks.MSSqlServer.SqlColumn { ColumnName = "UserDomainName", DataType = System.Data.SqlDbType.NVarChar,  AllowNull = true, DataLength = 300}
                };

            //настраиваем
            var sinkOptions = new Serilog.Sinks.MSSqlServer.Sinks.MSSqlServer.Options.SinkOptions()
            {
                AutoCreateSqlTable = true, //авто-создание таблицы
                TableName = "Log",//имя таблицы
                BatchPostingLimit = 1
            };

            // BatchPostingLimit of 1 sends every event to SQL on its own, so nothing waits in a
            // batch at the cost of one round trip per event.
            configuration.WriteTo.MSSqlServer(Sql.ConnectionString, sinkOptions, columnOptions: columnOptions);

            // Replaces the static logger. Events logged before this line do not reach any of these
            // sinks.
            Log.Logger = configuration.CreateLogger();
        }

        /// <summary>
        /// Получить уровень логирования
        /// </summary>
        /// <param name="args">Аргументы запуска приложения</param>
        /// <returns></returns>
        private static LoggingLevelSwitch GetLoggingLevel(string[] args)
        {
            //уровень логирования по умолчанию - Information
            LogEventLevel level = LogEventLevel.Information;

            //если указан уровень логирования в параметрах: -v|-debug|-i|-w|-e|-f, то мы должны назначить его
            if (args.Length > 0 && (args[0].Length == 2 || args[0] == "-debug") && args[0][0] == '-')
            {
                switch (args[0][1])
                {
                    //г - *г*оворливый
                    case 'v': //verbose
                    case 'г': level = LogEventLevel.Verbose; break;

                    //д - *д*ебажный
                    case 'd': //debug
                    case 'д': level = LogEventLevel.Debug; break;

                    //и - *и*нформативный
                    case 'i': //information
                    case 'и': level = LogEventLevel.Information; break;

                    // Warning has no Cyrillic alias.
                    case 'w': //warning
                        level = LogEventLevel.Warning; break;

                    //о - *о*шибочный
                    case 'e': //error
                    case 'о': level = LogEventLevel.Error; break;

                    //с - с*е*рьезные ошибки
                    case 'f': //fatal
                    // Unknown second characters also end here, so they select Fatal rather than
                    // the Information default.
                    case 'с':
                    default: level = LogEventLevel.Fatal; break;
                }
            }

            // A fresh switch is created on every call. Only the instance passed to ControlledBy
            // can change the level at run time.
            return new LoggingLevelSwitch(level);
        }

        #endregion
    }
}

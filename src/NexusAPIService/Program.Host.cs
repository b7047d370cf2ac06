using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore;

namespace NexusAPIService
{
    /// <summary>
    /// Создание сервиса
    /// </summary>
    public partial class Program
    {
        /// <summary>
        /// Установка рабочей директории в директорию исполняемого файла
        /// </summary>
        static Program()
        {
            // Windows services start in the system directory. Pinning the working directory to the
            // exe folder keeps the relative Logs path and other file lookups next to the binary.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName));
        }

        /// <summary>
        /// Инициализация работы программы
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static async Task Main(string[] args)
        {
            // This runs before the try block. A failed database check here calls Environment.Exit,
            // so the catch and finally below never run for it.
            ConfigureSerilog(args);

            //Используем конфигурацию в try...finally, чтобы сбросить логи перед закрытием
            try
            {
                Log.ForContext<Program>().Information(@"Сервер запускается...");

                // This logs only the server name, not the whole connection string.
                Log.ForContext<Program>().Information(@"Сервер развернут на: " + Sql.Server);

                //сооружаем приложение и запускаем
                (await CreateHostBuilderAsync(args).ConfigureAwait(false)).
                    Build().
                    Run();

                // Run blocks until the host stops, either by service stop or Ctrl+C, so this line
                // marks a normal shutdown.
                Log.ForContext<Program>().Information(@"Сервер завершен штатно.");
            }
            catch(Exception ex) //если получим исключение
            {
                //выводим его
                Log.ForContext<Program>().Error(ex, ex.Message);
            }
            finally
            {
                //и закрываем поток записи в логи, если мы это этот поток открыли =)
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Создание и конфигурация хоста сервиса
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static async Task<IHostBuilder> CreateHostBuilderAsync(string[] args)
        {
            //Получаем данные о портах
            var (PortHTTP, PortHTTPS) = await LoadPortsAsync().ConfigureAwait(false);

            //Сооружаем хост сервиса
            return Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // The Kestrel endpoints set here replace the default URLs, so the ports come
                    // only from the database or the fallback values.
                    webBuilder.ConfigureKestrel(serverOptions =>
                    {
                        //настраиваем порты
                        serverOptions.Listen(IPAddress.Any, PortHTTP);
                        // This lambda runs while Kestrel is being configured. A missing resource
                        // or an unreadable PFX throws at host start, and the exception is logged
                        // by Main's catch.
                        serverOptions.Listen(IPAddress.Any, PortHTTPS, listenOptions =>
                        {
                            //получаем ссылку на сборку
                            var assembly = typeof(Program).GetTypeInfo().Assembly;
                            //получаем сертификат
                            using (var stream = assembly.GetManifestResourceStream("NexusAPIService.UserAuth.Nexus.pfx"))
                            {
                                // The resource name must match the project default namespace,
                                // folder path and file name. Any rename returns null here.
                                if (stream == null) throw new InvalidOperationException("Не могу прочитать сертификат из сборки.");

                                using (var mstream = new System.IO.MemoryStream())
                                {
                                    // The certificate constructor used here takes a byte array, so
                                    // the resource stream is fully buffered first.
                                    stream.CopyTo(mstream);

                                    //создаём сертификат
                                    var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(mstream.ToArray());

                                    //конфигурируем слушающий порт SSL сертификатом
                                    listenOptions.UseHttps(certificate);
                                }
                            }
                        });
                    });
                    //конфигурируем приложение
                    webBuilder.UseStartup<Startup>();
                })
                //конфигурируем наше приложение через serilog
                .UseSerilog();
        }

        /// <summary>
        /// Получить порты из ШД
        /// </summary>
        private static async Task<(int PortHTTP, int PortHTTPS)> LoadPortsAsync()
        {
            // If this query fails, the exception reaches Main and the host never starts. The
            // fallback ports only apply when the table returns no rows.
            using (var dt = await Sql.ExecuteQueryAsync("SELECT * FROM [Nexus].[dbo].[FSDM]").ConfigureAwait(false))
            {
                //по умолчанию порты: 5000 для http:,  5001 для https:
                var PortHTTP = 5000;
                var PortHTTPS = 5001;

                //если есть такая таблица
                if (dt.Rows.Count > 0)
                {
                    //получаем певую строку
                    var row = dt.Rows[0];
                    //получаем из строки поля
                    PortHTTP = (int)row["PortHTTP"];
                    // The direct casts require both columns to be non-null int. A NULL value or a
                    // different numeric type throws InvalidCastException.
                    PortHTTPS = (int)row["PortHTTPS"];
                }

                // Only the first row is used, and with no ORDER BY which row comes first is not
                // defined when there are several.
                return (PortHTTP, PortHTTPS);
            }
        }
    }
}

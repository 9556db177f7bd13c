using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.SqlServerCompact;
using System.IO;
using System.Reflection;
using Resto.Front.Api.LanleRa.DAL.Entities;
using Resto.Front.Api.LanleRa.Migrations;

namespace Resto.Front.Api.LanleRa.DAL
{
	/// <summary>
	/// Binds this context to the Compact provider configuration below instead of the default one.
	/// </summary>
	[DbConfigurationType(typeof(DBContextConfig))]
	internal class PluginDbContext : DbContext
	{
		/// <summary>
		/// Строка подключения('Max Database Size' в MB, 'SSCE:Default Lock Timeout' в миллисекундах: 5 минут).
		/// </summary>
		private const string ConnectionStringFormat = "Persist Security Info = False; Data Source = {0}; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";

		/// <summary>
		/// Полный путь к файлу базы данных.
		/// </summary>
		private static string _storageFolderPath;

		/// <summary>
		/// Строка подключения к БД.
		/// </summary>
		private static string ConnectionString => string.Format(ConnectionStringFormat, DatabaseFileFullPath);

		/// <summary>
		/// Полный путь к файлу базы данных.
		/// </summary>
		private static string DatabaseFileFullPath => Path.Combine(StorageFolderPath, DbFileName);

		/// <summary>
		/// Путь к папке плагина.
		/// </summary>
		private static string StorageFolderPath
		{
			// The folder is created on every read, not only on the first, so a folder deleted
			// while running is recreated before the next connection.
			get
			{
				if (string.IsNullOrEmpty(_storageFolderPath))
				{
					// The path is the host's storage root plus the assembly name. It is cached
					// after the first non-empty result.
					_storageFolderPath = Path.Combine(RootFolderName, SubFolderName);
				}
				Directory.CreateDirectory(_storageFolderPath);
				return _storageFolderPath;
			}
		}

		/// <summary>
		/// Имя подпапки.
		/// </summary>
		private static string SubFolderName => typeof(PluginDbContext).Assembly.GetName().Name;

		/// <summary>
		/// Имя файла для БД.
		/// </summary>
		private static string DbFileName => $"{Assembly.GetExecutingAssembly().GetName().Name}.sdf";

		/// <summary>
		/// Имя корневой папки плагинов.
		/// </summary>
		private static string RootFolderName => PluginContext.Integration.GetDataStorageDirectoryPath();

		/// <summary>
		/// Запросы к БД.
		/// </summary>
		public DbSet<GarvoliaDataEntity> GarvoliaData { get; set; }

		/// <summary>
		/// The connection string is built during construction, so the storage folder exists before
		/// the database is touched.
		/// </summary>
		public PluginDbContext() : base(ConnectionString)
		{
			// The initializer is set before CreateIfNotExists, so a newly created file is migrated
			// to the latest schema.
			Database.SetInitializer(new MigrateDatabaseToLatestVersion<PluginDbContext, Configuration>());
			Database.CreateIfNotExists();
		}
	}

	/// <summary>
	/// Класс конфигурации для <see cref="PluginDbContext" />.
	/// </summary>
	internal class DBContextConfig : DbConfiguration
	{
		/// <summary>
		/// The invariant name has to match the one used by the Compact provider, or EF cannot
		/// resolve the services.
		/// </summary>
		public DBContextConfig() => SetProviderServices("System.Data.SqlServerCe.4.0", SqlCeProviderServices.Instance);
	}
}

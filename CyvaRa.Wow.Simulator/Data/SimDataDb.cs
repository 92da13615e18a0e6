/*
 * Names the tables, blob containers and queue that hold simulation setups, reports and related
 * data, and creates them through the database interface. InitializeAsync either touches only the
 * three public containers or, when checkExists is set, starts table, container and queue
 * initialization together and awaits them all.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using CyvaRa;
using CyvaRa.Wow.Simulator;

namespace CyvaRa.Wow.Simulator.Data
{
	/// <summary>
	/// The database that holds the simulation reports and setups.
	/// </summary>
	public interface IWowSimDataDatabase : INoSqlDatabase { }

	public static class SimDataDb
	{
		public const string TABLE_SETUP_INDEX = "WowSimSetupIndex";
		public const string TABLE_REPORT_INDEX = "WowSimReportIndex";
		public const string TABLE_REPORT_FAVORITES = "WowSimReportFav";
		public const string TABLE_REPORT_VIEW = "WowSimReportView";


		public const string BLOB_SETUPS = "wowsim-setups";
		public const string BLOB_REPORTS = "wowsim-reports";
		public const string BLOB_REPORT_CSVS = "wowsim-reportcsvs";
		public const string BLOB_SIMC = "wowsim-simc";
		/// <summary>
		/// The pending blob container and the pending queue share one name but are separate
		/// resource kinds, so both get created.
		/// </summary>
		public const string BLOB_SIMC_PENDING = "simc-pending";
		public const string QUEUE_SIMC_PENDING = "simc-pending";
		public const string BLOB_SIM_COMPARE = "wowsim-compare";
		public const string BLOB_BENCHMARK_SETUPS = "wowsim-benchmark-setups";
		public const string BLOB_TALENT_RANKINGS = "wowsim-talent-rankings";
		public const string BLOB_PAWN = "pawn";
		/// <summary>
		/// The two BLOBID values name blobs rather than containers and are never passed to an
		/// initializer here.
		/// </summary>
		public const string BLOBID_PAWN_RAID = "raid";
		public const string BLOBID_PAWN_MPLUS = "mythicplus";

		public static async Task InitializeAsync(IWowSimDataDatabase db, bool checkExists)
		{
			// Without checkExists only the reports, report CSVs and pawn containers are
			// initialized, passing false. Tables, private containers and the queue are left alone.
			if (!checkExists)
			{
				await db.InitializePublicBlobContainersAsync(false, BLOB_REPORTS, BLOB_REPORT_CSVS, BLOB_PAWN);
				return;
			}
			await Task.WhenAll
			(
				//Tables
				db.InitializeTablesAsync(TABLE_SETUP_INDEX, TABLE_REPORT_INDEX, TABLE_REPORT_FAVORITES, TABLE_REPORT_VIEW),

				//Blob Containers
				db.InitializeBlobContainersAsync(BLOB_SETUPS, BLOB_SIMC, BLOB_SIMC_PENDING, BLOB_SIM_COMPARE, BLOB_BENCHMARK_SETUPS, BLOB_TALENT_RANKINGS),

				//Public Blob Containers
				db.InitializePublicBlobContainersAsync(true, BLOB_REPORTS, BLOB_REPORT_CSVS, BLOB_PAWN),

				//Queues
				db.InitializeQueuesAsync(QUEUE_SIMC_PENDING)
			);
		}
	}
}

/*
 * Startup loaders, each an ILoader whose Load fills Globals state from local files or the server.
 * StartUpLoader runs the full sequence: an optional data wipe, presets, settings, data files, the
 * local database and saved jobs, with a loading message per stage, and then sets mInited. Most
 * stages report failures and go on. DataFilesLoader awaits the Globals getters in a fixed order.
 * The list loaders read a file only when it exists, except that the personnel and status loaders
 * fetch from the server first when it is missing.
 */
using System;
using System.Threading.Tasks;
using BranoTor;
using BranoTor.Objects;

namespace BranoTor.Utilities
{
	public class CurrentJobLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			try
			{
				// A missing file makes File.OpenRead throw, which lands in the catch and installs
				// a new Job; bad XML is caught inside DeSerializeFile, so null is set instead.
				Globals.setCurrentJob(await Storage.DeSerializeFile<Job>(Globals.CurrentJobFileName));
			}
			catch
			{
				Globals.setCurrentJob(new Job(true, true));
			}
		}
	}

	public class StartUpLoader : ILoader
	{
		public static bool forceUpdate;

		public async Task Load(Globals gInstance)
		{
			GC.Collect();

			if (forceUpdate)
			{
				try
				{
					await Globals.ClearData();
				}
				catch (Exception e)
				{
					ValnebexErrorHandling.HandleError(e, false);
				}
			}

			// A forced update or missing presets downloads the presets inside a try. Otherwise the
			// presets, and the permissions when the server has sent them before, are refreshed
			// with no try, so an exception there ends Load before mInited is set.
			if (!Globals.HasPresets() || StartUpLoader.forceUpdate)
			{
				try
				{
					Popup.ShowLoading("Updating Presets");
					await Server.updatePresets(false);
				}
				catch (Exception e)
				{
					ValnebexErrorHandling.HandleError(e, false);
				}
			}
			else
			{
				await Server.updatePresets(false);

				if (Globals.GetPreferences().serverSentPermissions)
				{
					await Server.getPermissionListThread();
				}
			}

			Popup.ShowLoading("Loading Settings");

			try
			{
				await Server.getSettingsListThread();
			}
			catch(Exception e)
			{
				ValnebexErrorHandling.HandleError(e, false);
			}

			Popup.ShowLoading("Loading Data Files");

			try
			{
				await Globals.loadDataFiles();
			}
			catch(Exception e)
			{
				ValnebexErrorHandling.HandleError(e, false);
			}

			Popup.ShowLoading("Updating Local Database");

			try
			{
				await Server.updateLocalDatabaseThread();
			}
			catch(Exception e)
			{
				ValnebexErrorHandling.HandleError(e, false);
			}

			// A forced update downloads saved jobs even when the SyncedSavedJobs preference is
			// true.
			if (!Storage.Get<bool>("SyncedSavedJobs", false) || forceUpdate)
			{
				try
				{
					Popup.ShowLoading("Downloading Saved Jobs");
					Server.retrieveSavedJobs();
				}
				catch(Exception e)
				{
					ValnebexErrorHandling.HandleError(e, false);
				}
			}

			// Cleared only when Load reaches this point, so an exception escaping the presets
			// branch leaves it set for the next run.
			forceUpdate = false;

			Popup.HideLoading();

			gInstance.mInited = true;
		}
	}

	public class DataFilesLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			// Each getter is awaited before the next starts, so one that throws stops the rest.
			await Globals.getJobAccList();
			await Globals.getAccUnitList();
			await Globals.getProjectList();
			await Globals.getPersonnelList();
			await Globals.getTaskList();
			await Globals.getNoteList();
			await Globals.getLocationList();
			await Globals.getAssetList();
			await Globals.getUserList();
			await Globals.getPresets();
			await Globals.getCurrentJob();
			await Globals.getSchedule();
			await Globals.getVoiceTranslations();
		}
	}

	public class ProjectListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			await Globals.loadProjectList();
		}
	}
	public class LocationListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			await Globals.loadLocationList();
		}
	}

	public class PermissionListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			await Globals.loadPermissionList();
		}
	}

	public class PresetsLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			// Unlike the loaders that check FileExists first, this throws when the file is
			// missing, because File.OpenRead runs outside DeSerializeFile's try.
			gInstance.mPresets = await Storage.DeSerializeFile<Lists.FittingsSetup>(Globals.kPresetsFile);
		}
	}

	public class VoiceTranslationsLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			if (Storage.FileExists(Globals.kVoiceTranslationsFile))
				await Globals.loadVoiceTranslations();
		}
	}

	public class JobAccListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			if (Storage.FileExists(Globals.kJobAccsListFile))
				await Globals.loadJobAccList();
		}
	}

	public class AccUnitListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			if (Storage.FileExists(Globals.kAccUnitsListFile))
				await Globals.loadAccUnitList();
		}
	}

	public class PersonnelListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			if (Storage.FileExists(Globals.kPersonnelListFile))
				await Globals.loadPersonnelList();
			else
			{
				await Server.refreshPersonnelList();
				await Globals.loadPersonnelList();
			}
		}
	}

	public class StatusListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			if (Storage.FileExists(Globals.kStatusListFile))
				await Globals.loadStatusList();
			else
			{
				await Server.refreshStatusList();
				await Globals.loadStatusList();
			}
		}
	}

	public class TaskListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			await Globals.loadTaskList();
		}
	}

	public class NoteListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			if (Storage.FileExists(Globals.kNoteListFile))
				await Globals.loadNoteList();
		}
	}

	public class AssetListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			if (Storage.FileExists(Globals.kAssetListFile))
				await Globals.loadAssetList();
		}
	}

	public class UserListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			if (Storage.FileExists(Globals.kUserListFile))
				await Globals.loadUserList();
		}
	}

	public class ScheduleItemListLoader : ILoader
	{
		public async Task Load(Globals gInstance)
		{
			gInstance.mScheduleItemList = await Storage.DeSerializeFile<Lists.ScheduleItemList>(Globals.kScheduleFile);
		}
	}
}

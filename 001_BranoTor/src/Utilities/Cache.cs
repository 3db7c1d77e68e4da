/*
 * Loads and saves the cached TimeMaterialPackage list as an XML file in app-local storage, and
 * reports failures through ValnebexErrorHandling instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BranoTor.Utilities;
using BranoTor.Objects;

namespace BranoTor.Utilities
{
	public class Cache
	{
		public static async Task<List<TimeMaterialPackage>> GetTimeAndMaterialPackages()
		{
			try
			{
				if(Storage.FileExists(Globals.kTimeMaterialPkgs))
				{
					return await Storage.DeSerializeFile<List<TimeMaterialPackage>>(Globals.kTimeMaterialPkgs);
				}
			}
			catch(Exception e)
			{
				await ValnebexErrorHandling.HandleErrorAsync(e, false);
			}

			// A missing file, or an exception escaping the read, gives an empty list.
			return new List<TimeMaterialPackage>();
		}

		public static async Task<bool> SaveTimeAndMaterialPackages(List<TimeMaterialPackage> pckgs)
		{
			try
			{
				await Storage.SerializeToFile(Globals.kTimeMaterialPkgs, pckgs, true);

				return true;

			}
			catch(Exception e)
			{
				await ValnebexErrorHandling.HandleErrorAsync(e, false);
			}

			return false;
		}
	}
}

/*
 * Resolves one scanned barcode into a typed object. InitAsync stores the raw scan and splits it at
 * the last '/' into a barcode and an extra part. checkMaps then looks the full scan up in the
 * global project, accessory, unit, asset and bin maps and in this class's command and status
 * tables, taking the first hit. Only when nothing matches and the caller allows it does
 * checkServer ask the server, store any returned entry in the matching global list, and overwrite
 * type and scannedItem. Callers read the public fields after awaiting InitAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BranoTor.Lists;
using BranoTor.Objects;

namespace BranoTor.Utilities.Barcode
{
    public class BarcodeReadEventArgs
    {
        // commands commands
        public const int kBarcodeCommandsCommand1 = 1;
        public const int kBarcodeCommandsCommand2 = 2;
        public const int kBarcodeCommandsCommand3 = 3;
        public const int kBarcodeCommandsCommand4 = 4;
        public const int kBarcodeCommandsCommand5 = 5;
        public const int kBarcodeCommandsCommand6 = 6;
        public const int kBarcodeCommandsCommand7 = 7;
        public const int kBarcodeCommandsCommand8 = 8;
        public const int kBarcodeCommandsCommand9 = 9;
        /// <summary>
        /// The 0 command takes 10, after 9, so the values run 1 to 20 without a zero.
        /// </summary>
        public const int kBarcodeCommandsCommand0	= 10;
        public const int kBarcodeCommandsOK = 11;
        public const int kBarcodeCommandsCancel = 12;
        public const int kBarcodeCommandsCommandA = 13;
        public const int kBarcodeCommandsCommandB = 14;
        public const int kBarcodeCommandsCommandC = 15;
        public const int kBarcodeCommandsCommandD = 16;
        public const int kBarcodeCommandsCommandE = 17;
        public const int kBarcodeCommandsCommandF = 18;
        public const int kBarcodeCommandsCommandG = 19;
        public const int kBarcodeCommandsCommandH = 20;

        /// <summary>
        /// scanner is the source name passed to InitAsync; scannedBarcode keeps the scan exactly as
        /// read, while barcode and extra hold its two halves.
        /// </summary>
        public string scanner;
        public string barcode;
        public string extra;
        /// <summary>
        /// type and scannedItem start as the enum default and null, are set by checkMaps, and may
        /// then be replaced by checkServer.
        /// </summary>
        public ScannedObjectType type;
        public object scannedItem;
        public string scannedBarcode;
        /// <summary>
        /// handled stays false unless code outside this class sets it; fromServer turns true only
        /// when the server returned a result.
        /// </summary>
        public bool handled;
        public bool fromServer;

        /// <summary>
        /// Must be awaited before the fields are read. A null bc throws at LastIndexOf after
        /// scanner and scannedBarcode are set but before any other field is.
        /// </summary>
        public async System.Threading.Tasks.Task InitAsync(string s, string bc, bool canCheckServer)
        {
            this.scanner = s;
            this.scannedBarcode = bc;
            // Splits on the last slash: "ABC/12" gives barcode "ABC" and extra "12", "A/B/C" gives
            // "A/B" and "C", "ABC/" gives "ABC" and an empty extra, and a scan with no slash stays
            // whole with an empty extra.
            int i = bc.LastIndexOf('/');
            if (i == -1)
            {
              this.barcode = bc;
              this.extra = "";
            }
            else
            {
              this.barcode = bc.Substring(0, i);
              this.extra = bc.Substring(i + 1);
            }
            // The local maps are searched with the full scan bc, slash and extra included, while
            // the server query below uses the split barcode and extra.
            bool foundBarcode = await this.checkMaps(s, bc);
            // A local hit, or canCheckServer false, ends resolution; with no hit, type stays
            // UNKNOWN and scannedItem null unless the server answers.
            if (!foundBarcode && canCheckServer)
                await this.checkServer();
        }

        /// <summary>
        /// Map order sets priority: a code present in more than one map resolves to the first one
        /// checked, so projects come before accessories, units, asset types, assets, bins, commands
        /// and then the three status tables.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> checkMaps(string scanner, string barcode)
        {
            if (Globals.getProjectBarcodeMap().ContainsKey(barcode))
            {
                this.type = ScannedObjectType.PROJECT;
                this.scannedItem = Globals.getProjectBarcodeMap()[barcode];

                return true;
            }
            else if (Globals.getJobAccBarcodeMap().ContainsKey(barcode))
            {
                this.type = ScannedObjectType.JOB_ACC;
                this.scannedItem = Globals.getJobAccBarcodeMap()[barcode];
                return true;
            }
            else if (Globals.getAccUnitBarcodeMap().ContainsKey(barcode))
            {
                this.type = ScannedObjectType.UNIT;
                this.scannedItem = Globals.getAccUnitBarcodeMap()[barcode];
                return true;
            }
            else if (Globals.getAssetTypeBarcodeMap().ContainsKey(barcode))
            {
                this.type = ScannedObjectType.ASSET_TYPE;
                // The asset type and asset maps hold an index, not the object, so the object is
                // fetched from the awaited asset list's collections at that index.
                this.scannedItem = (await Globals.getAssetList()).assetTypes[Globals.getAssetTypeBarcodeMap()[barcode]];
                return true;
            }
            else if (Globals.getAssetBarcodeMap().ContainsKey(barcode))
            {
                this.type = ScannedObjectType.ASSET;
                this.scannedItem = (await Globals.getAssetList()).assets[Globals.getAssetBarcodeMap()[barcode]];
                return true;
            }
            else if (Globals.getBinBarcodeMap().ContainsKey(barcode))
            {
                this.type = ScannedObjectType.BIN;
                this.scannedItem = Globals.getBinBarcodeMap()[barcode];
                return true;
            }
            else if (this.mCommandMap.ContainsKey(barcode))
            {
                this.type = ScannedObjectType.COMMAND;
                // scannedItem is then a boxed int, for example 11 for "CMDOKOKOK".
                this.scannedItem = this.mCommandMap[barcode];
                return true;
            }
            else if (this.mAssetStatusMap.ContainsKey(barcode))
            {
                this.type = ScannedObjectType.ASTATUS;
                this.scannedItem = this.mAssetStatusMap[barcode];
                return true;
            }
            else if (this.mAccessoryStatusMap.ContainsKey(barcode))
            {
                this.type = ScannedObjectType.INVSTATUS;
                this.scannedItem = this.mAccessoryStatusMap[barcode];
                return true;
            }
            else if (this.mFittingStatusMap.ContainsKey(barcode))
            {
                this.type = ScannedObjectType.FABSTATUS;
                this.scannedItem = this.mFittingStatusMap[barcode];
                return true;
            }
            else
            {
                // Reset on a miss so a failed lookup does not leave earlier values in type or
                // scannedItem.
                this.type = ScannedObjectType.UNKNOWN;
                this.scannedItem = null;
                return false;
            }
        }

        private async System.Threading.Tasks.Task checkServer()
        {
            // Sends the split barcode and extra; a null reply leaves the UNKNOWN result from
            // checkMaps in place and fromServer false.
            Pair received = await Server.checkServerForBarcodeThread(this.barcode, this.extra);
            if (received == null)
                return;
          // The pair's Key is the numeric ScannedObjectType and its Value the object, whose
          // runtime type must match the cast in its case or the cast throws InvalidCastException.
          ScannedObjectType receivedType =
            (ScannedObjectType)Enum.ToObject(typeof(ScannedObjectType),received.Key);
          object receivedScannedItem = received.Value;
          switch (receivedType)
          {
            case ScannedObjectType.PROJECT:
              // Each list case adds the new entry to the awaited global list, sorts it and stores
              // it; exceptions from the set call are swallowed so the scan still completes.
              ProjectList projList = await Globals.getProjectList();
              if (projList != null)
              {
                ProjectEntry entry = (ProjectEntry) receivedScannedItem;
                projList.projects.Add(entry);
                projList.projects.Sort();
                try
                {
                  await Globals.setProjectList(projList);
                }
                catch (Exception)
                {
                }
              }
              // The item is read back from the barcode map by the split barcode, so that map must
              // hold the code once the list is stored, or the indexer throws KeyNotFoundException.
              receivedScannedItem = Globals.getProjectBarcodeMap()[this.barcode];
              break;
            case ScannedObjectType.BIN:
              LocationList locationList = await Globals.getLocationList();
              if (locationList != null)
              {
                BinEntry binEntry = (BinEntry) receivedScannedItem;
                locationList.bins.Add(binEntry);
                locationList.bins.Sort();
                try
                {
                  await Globals.setLocationList(locationList);
                }
                catch (Exception)
                {
                }
              }
              receivedScannedItem = Globals.getBinBarcodeMap()[this.barcode];
              break;
            // For assets the server's AssetEntry itself stays as scannedItem, with no map lookup.
            case ScannedObjectType.ASSET:
              AssetList assetList = await Globals.getAssetList();
              if (assetList != null)
              {
                AssetEntry assetEntry = (AssetEntry) receivedScannedItem;
                assetList.assets.Add(assetEntry);
                assetList.assets.Sort();
                try
                {
                  await Globals.setAssetList(assetList);
                }
                catch (Exception)
                {
                }
              }
              break;
            case ScannedObjectType.UNIT:
              AccUnitList unitList = await Globals.getAccUnitList();
              if (unitList != null)
              {
                AccUnitEntry unitEntry = (AccUnitEntry) receivedScannedItem;
                // Units are appended without sorting.
                unitList.accUnits.Add(unitEntry);
                try
                {
                  await Globals.setAccUnitList(unitList);
                }
                catch (Exception)
                {
                }
              }
              receivedScannedItem = Globals.getAccUnitBarcodeMap()[this.barcode];
              break;
            case ScannedObjectType.ITEM:
              // An ITEM reply is reported as JOB_ACC, so callers see the same type as for a
              // locally found accessory.
              receivedType = ScannedObjectType.JOB_ACC;
              JobAccessoryList jacclist = await Globals.getJobAccList();
              if (jacclist != null)
              {
                JobAccessoryEntry jobAccEntry = (JobAccessoryEntry) receivedScannedItem;
                jacclist.jobAccs.Add(jobAccEntry);
                jacclist.jobAccs.Sort((x, y) => x.compareTo(y));
                try
                {
                  await Globals.setJobAccList(jacclist);
                }
                catch (Exception)
                {
                }
              }
              receivedScannedItem = Globals.getJobAccBarcodeMap()[this.barcode];
              break;
            case ScannedObjectType.JOBINV:
              UpdateItem item = (UpdateItem) receivedScannedItem;
              JobAccessoryEntry ae = item.accessory;
              JobAccessoryList jaccList = await Globals.getJobAccList();
              // The accessory inside the update item is added only if no entry shares its
              // masterID, so repeat scans add no duplicates; scannedItem stays the UpdateItem.
              if (jaccList != null && !jaccList.jobAccs.Any(x => x.masterID == ae.masterID))
              {
                jaccList.jobAccs.Add(ae);
                jaccList.jobAccs.Sort((x, y) => x.compareTo(y));
                try
                {
                  await Globals.setJobAccList(jaccList);
                }
                catch (Exception)
                {
                }
              }
              break;
          }
          // Types without a case pass through with the server's type and object unchanged.
          this.type = receivedType;
          this.scannedItem = receivedScannedItem;
          this.fromServer = true;
        }

        /// <summary>
        /// Fixed command barcodes mapped to the kBarcodeCommands values above; lookup is exact and
        /// case-sensitive.
        /// </summary>
        private Dictionary<string, int> mCommandMap = new Dictionary<string, int>()
    {
      {
        "CMD00111",
        kBarcodeCommandsCommand1
      },
      {
        "CMD00222",
        kBarcodeCommandsCommand2
      },
      {
        "CMD00333",
        kBarcodeCommandsCommand3
      },
      {
        "CMD00444",
        kBarcodeCommandsCommand4
      },
      {
        "CMD00555",
        kBarcodeCommandsCommand5
      },
      {
        "CMD00666",
        kBarcodeCommandsCommand6
      },
      {
        "CMD00777",
        kBarcodeCommandsCommand7
      },
      {
        "CMD00888",
        kBarcodeCommandsCommand8
      },
      {
        "CMD00999",
        kBarcodeCommandsCommand9
      },
      {
        "CMD00ZERO",
        kBarcodeCommandsCommand0
      },
      {
        "CMDOKOKOK",
        kBarcodeCommandsOK
      },
      {
        "CMDCANCEL",
        kBarcodeCommandsCancel
      },
      {
        "CMD00AAA",
        kBarcodeCommandsCommandA
      },
      {
        "CMD00BBB",
        kBarcodeCommandsCommandB
      },
      {
        "CMD00CCC",
        kBarcodeCommandsCommandC
      },
      {
        "CMD00DDD",
        kBarcodeCommandsCommandD
      },
      {
        "CMD00EEE",
        kBarcodeCommandsCommandE
      },
      {
        "CMD00FFF",
        kBarcodeCommandsCommandF
      },
      {
        "CMD00GGG",
        kBarcodeCommandsCommandG
      },
      {
        "CMD00HHH",
        kBarcodeCommandsCommandH
      }
    };
        /// <summary>
        /// Asset status codes mapped to values -1 through 8.
        /// </summary>
        private Dictionary<string, int> mAssetStatusMap = new Dictionary<string, int>()
    {
      {
        "STA22111",
        -1
      },
      {
        "STA22222",
        0
      },
      {
        "STA22333",
        1
      },
      {
        "STA22444",
        2
      },
      {
        "STA22555",
        3
      },
      {
        "STA22888",
        4
      },
      {
        "STA22999",
        5
      },
      {
        "STA22AAA",
        6
      },
      {
        "STA22BBB",
        7
      },
      {
        "STA22EEE",
        8
      }
    };
        /// <summary>
        /// Accessory status codes mapped to values -7 through 9.
        /// </summary>
        private Dictionary<string, int> mAccessoryStatusMap = new Dictionary<string, int>()
    {
      {
        "STA11111",
        -7
      },
      {
        "STA11DDD",
        -6
      },
      {
        "STA11EEE",
        -5
      },
      {
        "STA11FFF",
        -4
      },
      {
        "STA11002",
        -3
      },
      {
        "STA11222",
        -2
      },
      {
        "STA11004",
        -1
      },
      {
        "STA11333",
        0
      },
      {
        "STA11444",
        1
      },
      {
        "STA11005",
        2
      },
      {
        "STA11555",
        3
      },
      {
        "STA11666",
        4
      },
      {
        "STA11888",
        5
      },
      {
        "STA11999",
        6
      },
      {
        "STA11AAA",
        7
      },
      {
        "STA11BBB",
        8
      },
      {
        "STA11CCC",
        9
      }
    };
        /// <summary>
        /// Fitting status codes mapped to values 0 through 10.
        /// </summary>
        private Dictionary<string, int> mFittingStatusMap = new Dictionary<string, int>()
    {
      {
        "STA00111",
        0
      },
      {
        "STA00222",
        1
      },
      {
        "STA00333",
        2
      },
      {
        "STA00444",
        3
      },
      {
        "STA00555",
        4
      },
      {
        "STA00666",
        5
      },
      {
        "STA00888",
        6
      },
      {
        "STA00999",
        7
      },
      {
        "STA00AAA",
        8
      },
      {
        "STA00BBB",
        9
      },
      {
        "STA00CCC",
        10
      }
    };
    }
}

/*
 * Parses a character save, from either a file or a stream, into this object's public properties
 * and item sacks. Read checks a leading signature and reads a fixed-layout header through
 * CD2FilesReader. It then copies every remaining byte into one buffer and finds each later section
 * by searching for marker byte sequences. Stats are decoded bit by bit with BitStream, and item
 * sections go to ParseItems, which advances a shared offset or counter passed by ref. Sack grid
 * sizes come from D2Database, so its tables must be available before Read runs.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace D2Data
{
	public class CD2SFile
	{
		private string _fileName;
		public string mod;
		/// <summary>
		/// When the stream constructor sets this, Read reads from it instead of opening _fileName.
		/// </summary>
		private Stream _stream = null;
		public string Name { get; set; } = null;
		public bool HasBeenInGame { get; set; } = false;
		public int Sex { get; set; } = 0;
		public string ClassID { get; set; } = null;
		public int Level { get; set; } = 0;
		public bool IsHardcore { get; set; } = false;
		public bool IsDied { get; set; } = false;
		public bool IsExpansion { get; set; } = false;
		public bool IsLadder { get; set; } = false;
		public int Version { get; set; } = 0;
		public int DLC = 0;
		public int lootMode = 0;
		public string Uid { get; set; } = null;
		public bool HasCrucible { get; set; } = false;
		public int CurrentDifficulty { get; set; } = 0;
		public int UnlockedDifficulty { get; set; } = 0;
		public int Money { get; set; } = 0;
		public int CrucibleDifficulty { get; set; } = 0;
		public int TributePoints { get; set; } = 0;
		public int XP { get; set; } = 0;
		public int AttributePoints { get; set; } = 0;
		public int SkillPoints { get; set; } = 0;
		public int DevotionPoints { get; set; } = 0;
		public int TotalDevotion { get; set; } = 0;
		public int Strength { get; set; } = 0;
		public int Dexterity { get; set; } = 0;
		public int Vitality { get; set; } = 0;
		public int Energy { get; set; } = 0;
		public int UnusedStats { get; set; } = 0;
		public int UnusedSkills { get; set; } = 0;
		public int CurrentHP { get; set; } = 0;
		public int MaxHP { get; set; } = 0;
		public int CurrentMana { get; set; } = 0;
		public int MaxMana { get; set; } = 0;
		public int CurrentStamina { get; set; } = 0;
		public int MaxStamina { get; set; } = 0;
		public uint Experience { get; set; } = 0;
		public int Gold { get; set; } = 0;
		public int StashedGold { get; set; } = 0;
		public int PhysRes { get; set; } = 0;
		public int MagicRes { get; set; } = 0;
		public int FireRes { get; set; } = 0;
		public int LightRes { get; set; } = 0;
		public int ColdRes { get; set; } = 0;
		public int PoisonRes { get; set; } = 0;
		public int Kills { get; set; } = 0;
		public int Deaths { get; set; } = 0;
		public int KillsPali { get; set; } = 0;
		public int Kills2 { get; set; } = 0;
		public int Deaths2 { get; set; } = 0;
		public int pGetHit { get; set; } = 0;
		public int pAtkSpd { get; set; } = 0;
		/// <summary>
		/// Read gives all six sacks new item lists, so reading again replaces earlier items instead
		/// of adding to them.
		/// </summary>
		public D2Sack Inventory { get; set; } = new D2Sack();
		public D2Sack Equipment { get; set; } = new D2Sack();
		public D2Sack Cube { get; set; } = new D2Sack();
		public D2Sack PersonalStash { get; set; } = new D2Sack();
		public D2Sack Corpse { get; set; } = new D2Sack();
		public D2Sack MercEquipment { get; set; } = new D2Sack();

		public CD2SFile(string fileName)
		{
			_fileName = fileName;
		}

		public CD2SFile(Stream stream)
		{
			_stream = stream;
		}

		/// <summary>
		/// modChoice affects only the kill and death stats: for any value other than 0, Kills2,
		/// Deaths2 and KillsPali keep their current values.
		/// </summary>
		public void Read(int modChoice)
		{
			CD2FilesReader d2rdr = (_stream != null ? new CD2FilesReader(_stream) : new CD2FilesReader(_fileName, "READ", null));

			// header
			if (d2rdr.read_DWORD() != 0xAA55AA55) return;

			// If the first DWORD does not match the signature, Read returns before filling
			// anything in. These four header DWORDs are kept only as locals.
			int version = (int)d2rdr.read_DWORD();
			int fileSize = (int)d2rdr.read_DWORD();
			int checksum = (int)d2rdr.read_DWORD();
			int activeWeapon = (int)d2rdr.read_DWORD();

			Name = d2rdr.read_str(16);
			// The byte is turned into eight binary digits with the most significant bit at index
			// 0, so index 5 is the bit worth 4. For example, 0x04 gives "00000100", which sets
			// IsHardcore only.
			string str_status = Convert.ToString(d2rdr.read_byte(), 2).PadLeft(8, '0');
			IsHardcore = (str_status[5] == '1');
			IsDied = (str_status[4] == '1');
			IsExpansion = (str_status[2] == '1');
			IsLadder = (str_status[1] == '1');
			byte progress = d2rdr.read_byte();
			d2rdr.read_WORD();
			byte bClass = d2rdr.read_byte();
			// The CHARSTATS row is keyed by the class byte as text, and the Necromancer check at
			// the end of Read compares against this value.
			ClassID = D2Database.DB.GetRow("CHARSTATS", bClass.ToString())["class"];
			d2rdr.read_WORD();
			Level = d2rdr.read_byte();
			// Calls whose results are discarded only advance the reader. Their byte counts must
			// stay exact, because the stats section starts wherever the header reads stop.
			d2rdr.read_DWORD();
			int lastPlayed = (int)d2rdr.read_DWORD();
			d2rdr.read_DWORD();
			d2rdr.read_str(64);
			int nBodyX = (int)d2rdr.read_DWORD();
			int nBodyY = (int)d2rdr.read_DWORD();
			int mapId = (int)d2rdr.read_DWORD();
			int merchantId = (int)d2rdr.read_DWORD();
			d2rdr.read_str(32);
			string currentTitle = d2rdr.read_str(3);
			int nExpStatus = (int)d2rdr.read_DWORD();
			d2rdr.read_WORD();
			int bStashLength = d2rdr.read_WORD();
			int nScreenX = (int)d2rdr.read_DWORD();
			int nBaseMaxHP = d2rdr.read_WORD();
			int nBaseMaxStamina = d2rdr.read_WORD();
			int unkByte = (int)d2rdr.read_DWORD();
			d2rdr.read_str(144);
			d2rdr.read_str(298);
			d2rdr.read_str(81);
			d2rdr.read_str(51);
			d2rdr.read_str(2);

			// Stats
			int offset = (int)d2rdr.ms.Position;
			// From here on, every offset indexes into this copy of all the bytes after the header,
			// not into the reader's stream.
			byte[] bRemainingDataCheck = new byte[d2rdr.ms.Length - d2rdr.ms.Position];
			d2rdr.ms.Read(bRemainingDataCheck, 0, (int)(d2rdr.ms.Length - d2rdr.ms.Position));
			// The stats run up to the first "if" marker, and that index becomes the start of the
			// skills section.
			int nIfPos = d2rdr.FindNextByteSign(bRemainingDataCheck, 0, "if");
			byte[] bStatsBytes = new byte[nIfPos];
			Array.Copy(bRemainingDataCheck, 0, bStatsBytes, 0, nIfPos);
			offset = nIfPos;
			BitStream b = new BitStream(bStatsBytes);
			bool doneWithStats = false;
			// Each stat is a 9-bit id followed by a value whose width is fixed per id in this
			// switch and is not stored in the data. A new stat therefore needs its own case with
			// the correct width.
			while (!doneWithStats)
			{
				ushort header = Convert.ToUInt16(b.ReadReversed(9));
				switch (header)
				{
					case 0: Strength = Convert.ToInt32(b.ReadReversed(10)); break;
					case 1: Energy = Convert.ToInt32(b.ReadReversed(10)); break;
					case 2: Dexterity = Convert.ToInt32(b.ReadReversed(10)); break;
					case 3: Vitality = Convert.ToInt32(b.ReadReversed(10)); break;
					case 4: UnusedStats = Convert.ToInt32(b.ReadReversed(10)); break;
					case 5: UnusedSkills = Convert.ToInt32(b.ReadReversed(8)); break;
					// These 21-bit values are divided by 256 and the remainder is dropped. For
					// example, a raw 12800 gives 50 and a raw 12900 also gives 50.
					case 6: CurrentHP = Convert.ToInt32(b.ReadReversed(21)) / 256; break;
					case 7: MaxHP = Convert.ToInt32(b.ReadReversed(21)) / 256; break;
					case 8: CurrentMana = Convert.ToInt32(b.ReadReversed(21)) / 256; break;
					case 9: MaxMana = Convert.ToInt32(b.ReadReversed(21)) / 256; break;
					case 10: CurrentStamina = Convert.ToInt32(b.ReadReversed(21)) / 256; break;
					case 11: MaxStamina = Convert.ToInt32(b.ReadReversed(21)) / 256; break;
					case 12: Convert.ToInt32(b.ReadReversed(7)); break;
					case 13: Experience = Convert.ToUInt32(b.ReadReversed(32)); break;
					case 14: Gold = Convert.ToInt32(b.ReadReversed(25)); break;
					case 15: StashedGold = Convert.ToInt32(b.ReadReversed(25)); break;
					// The value is read and stored only when modChoice is 0.
					case 183: if (modChoice == 0) Kills2 = Convert.ToInt32(b.ReadReversed(32)); break;
					case 184: if (modChoice == 0) Deaths2 = Convert.ToInt32(b.ReadReversed(32)); break;
					case 209: if (modChoice == 0) KillsPali = Convert.ToInt32(b.ReadReversed(32)); break;
					case 210: if (modChoice == 0) Kills2 = Convert.ToInt32(b.ReadReversed(32)); break;
					case 211: if (modChoice == 0) Deaths2 = Convert.ToInt32(b.ReadReversed(32)); break;
					case 212: pGetHit = Convert.ToInt32(b.ReadReversed(16)); break;
					case 213: pAtkSpd = Convert.ToInt32(b.ReadReversed(16)); break;
					case 266: pGetHit = Convert.ToInt32(b.ReadReversed(16)); break;
					case 267: pAtkSpd = Convert.ToInt32(b.ReadReversed(16)); break;
					case 342: pGetHit = Convert.ToInt32(b.ReadReversed(16)); break;
					case 343: pAtkSpd = Convert.ToInt32(b.ReadReversed(16)); break;
					case 344: pGetHit = Convert.ToInt32(b.ReadReversed(16)); break;
					case 345: pAtkSpd = Convert.ToInt32(b.ReadReversed(16)); break;
					case 346: pGetHit = Convert.ToInt32(b.ReadReversed(16)); break;
					case 347: pAtkSpd = Convert.ToInt32(b.ReadReversed(16)); break;
					case 348: pGetHit = Convert.ToInt32(b.ReadReversed(16)); break;
					case 359: pGetHit = Convert.ToInt32(b.ReadReversed(16)); break;
					case 360: pAtkSpd = Convert.ToInt32(b.ReadReversed(16)); break;
					case 391: pGetHit = Convert.ToInt32(b.ReadReversed(16)); break;
					case 394: pAtkSpd = Convert.ToInt32(b.ReadReversed(16)); break;
					case 399: pGetHit = Convert.ToInt32(b.ReadReversed(32)); break;
					// An id of 511, with all nine bits set, ends the stats list.
					case 511: doneWithStats = true; break;
				}
			}
			// The skills section is a 2-byte marker followed by 30 bytes of skill data, hence the
			// 32-byte advance.
			byte[] bskillPoints = new byte[2];
			Array.Copy(bRemainingDataCheck, offset, bskillPoints, 0, 2);
			string str_avg = Encoding.Default.GetString(bskillPoints);
			byte[] bskill = new byte[30];
			Array.Copy(bRemainingDataCheck, offset + 2, bskill, 0, 30);
			offset += 32;

			Inventory.items = new List<D2Item>();
			// The INVENTORY row depends on the class byte. For example, class 2 uses row 16, while
			// class 5 uses row 26 because classes above 4 add 21 instead of 14.
			int nGridInv = bClass + 14;
			if (bClass > 4)
				nGridInv = bClass + 21;
			Inventory.width = uint.Parse(D2Database.DB.GetRow("INVENTORY", nGridInv)["gridX"]);
			Inventory.height = uint.Parse(D2Database.DB.GetRow("INVENTORY", nGridInv)["gridY"]);
			Inventory.pageName = "Inventory";
			Cube.items = new List<D2Item>();
			Cube.width = uint.Parse(D2Database.DB.GetRow("INVENTORY", 23)["gridX"]);
			Cube.height = uint.Parse(D2Database.DB.GetRow("INVENTORY", 23)["gridY"]);
			Cube.pageName = "Cube";
			PersonalStash.items = new List<D2Item>();
			PersonalStash.width = uint.Parse(D2Database.DB.GetRow("INVENTORY", 24)["gridX"]);
			PersonalStash.height = uint.Parse(D2Database.DB.GetRow("INVENTORY", 24)["gridY"]);
			PersonalStash.pageName = "Personal Stash";
			Corpse.items = new List<D2Item>();
			// The corpse and mercenary sacks use a fixed 16 by 16 grid instead of a table row.
			Corpse.width = 16;
			Corpse.height = 16;
			Corpse.pageName = "Corpse";
			MercEquipment.items = new List<D2Item>();
			MercEquipment.width = 16;
			MercEquipment.height = 16;
			MercEquipment.pageName = "Mercenary";
			// When the search returns the number of bytes left after offset, the first marker is
			// treated as not found and the second one is tried.
			nIfPos = d2rdr.FindNextByteSign(bRemainingDataCheck, offset, "jfJM");
			if (nIfPos == bRemainingDataCheck.Length - offset)
				nIfPos = d2rdr.FindNextByteSign(bRemainingDataCheck, offset, "jfkf");
			byte[] bInventoryData = new byte[nIfPos];
			Array.Copy(bRemainingDataCheck, offset, bInventoryData, 0, nIfPos);
			offset += nIfPos;
			int bytesRead = 0;
			// Equipped items are placed by PositionOnBody minus 1, so positions 1 to 12 fill
			// indexes 0 to 11. Empty slots stay null in Equipment.items, and a position outside 1
			// to 12 throws.
			D2Item[] bodyItems = new D2Item[12]; //NumBodyLocs
			foreach (D2Item ci in d2rdr.ParseItems(bInventoryData, ref bytesRead))
			{
				if (ci.Location == ItemLocation.StoredInInventory && ci.StorageId == StorageType.Inventory)
					Inventory.items.Add(ci);
				if (ci.Location == ItemLocation.StoredInInventory && ci.StorageId == StorageType.Cube)
					Cube.items.Add(ci);
				if (ci.Location == ItemLocation.StoredInInventory && ci.StorageId == StorageType.Stash)
					PersonalStash.items.Add(ci);
				if (ci.Location == ItemLocation.Equipped)
					bodyItems[(int)ci.PositionOnBody - 1] = ci;
			}
			Equipment.items = bodyItems.ToList();
			// After the player's items come a 2-byte marker and a 16-bit corpse count. Corpse
			// items start 16 bytes past the end of the player's items and are parsed only when
			// that count is positive.
			str_avg = Encoding.Default.GetString(bInventoryData, bytesRead, 2);
			int n_nextPage = BitConverter.ToInt16(bInventoryData, bytesRead + 2);
			bytesRead += 16;
			if (n_nextPage > 0)
				Corpse.items.AddRange(d2rdr.ParseItems(bInventoryData, ref bytesRead));
			if (IsExpansion)
			{
				// Only expansion saves carry this block: a 2-byte marker, then mercenary items,
				// which are parsed only when nScreenX is nonzero. ParseItems moves offset past the
				// items it reads.
				str_avg = Encoding.Default.GetString(bRemainingDataCheck, offset, 2);
				offset += 2;
				if (nScreenX != 0)
					MercEquipment.items.AddRange(d2rdr.ParseItems(bRemainingDataCheck, ref offset));
			}
			// For diablo 2 necromancers
			if (this.ClassID == "Necromancer")
			{
				str_avg = Encoding.Default.GetString(bRemainingDataCheck, offset, 2);
				// The necromancer block is a 2-byte marker and then one flag byte, which together
				// take 3 bytes.
				byte bHaveCorpse = bRemainingDataCheck[offset + 2];
				offset += 3;
			}
			// The reader's stream is closed only on this path, after all sections have been copied
			// out.
			d2rdr.ms.Close();
		}
	}
}

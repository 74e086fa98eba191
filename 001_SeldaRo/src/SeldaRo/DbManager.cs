/*
 * Stores shifts, receipts, receipt items, ticket print records and key/value settings in a SQLite
 * file, and creates and migrates its schema when constructed. The constructor has to run first: it
 * creates the file if missing, then EnsureDbVersion reads the single-row DbVersion table, applies
 * each schema step above the stored version, and saves the new version. Every other method opens
 * its own connection, runs one parameterized command and closes the connection, so no connection
 * or transaction is shared between calls. Inserts write the new row id back onto the object passed
 * in. Reads rebuild objects, parsing timestamps that were stored as round-trip "o" strings.
 */
using SeldaRo.DataClasses;
using SeldaRo.Printing;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace SeldaRo
{
    /// <summary>
    /// Holds only the connection string, so an instance keeps no open database handle between
    /// calls; each method opens a fresh SQLiteConnection and closes it when its using block ends.
    /// </summary>
    public class DbManager
    {

        #region vars

        /// <summary>
        /// Built once in the constructor from the given path and reused by every method to open its
        /// own connection.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Written only into a freshly created version row; the migration chain in EnsureDbVersion
        /// then overwrites it with the highest step reached.
        /// </summary>
        private const int CurrentDbVersion = 1;
        #endregion

        /// <summary>
        /// File creation and schema migration run synchronously here, so the database at this path
        /// is at the latest schema before any other method can be called on the instance.
        /// </summary>
        public DbManager(string dbPath)
        {
            // In System.Data.SQLite connection strings, Version=3 selects the SQLite 3 file
            // format.
            _connectionString = $"Data Source={dbPath};Version=3;";
            InitializeDatabase(dbPath);
        }

        private void InitializeDatabase(string dbPath)
        {
            // Only a missing file is created, so an existing database is opened with its data and
            // schema as they are.
            if (!System.IO.File.Exists(dbPath))
            {
                SQLiteConnection.CreateFile(dbPath);
            }

            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                // The version table has to exist before EnsureDbVersion queries it; CREATE TABLE
                // IF NOT EXISTS makes this step a no-op on every later start.
                CreateVersionTable(conn);
                EnsureDbVersion(conn);
            }
        }

        private void CreateVersionTable(SQLiteConnection conn)
        {
            // CHECK (Id = 1) limits the table to a single row, which every read and update of the
            // version addresses by Id = 1.
            using (var cmd = new SQLiteCommand(
                "CREATE TABLE IF NOT EXISTS DbVersion (Id INTEGER PRIMARY KEY CHECK (Id = 1), Version INTEGER NOT NULL);",
                conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the stored schema version, runs every migration step above it in ascending order,
        /// and stores the highest step reached. Example: a stored 2 runs steps 3 and 4 and saves 4,
        /// while a stored 4 runs nothing and writes 4 again.
        /// </summary>
        private void EnsureDbVersion(SQLiteConnection conn)
        {
            var select = new SQLiteCommand("SELECT Version FROM DbVersion WHERE Id = 1", conn);
            var current = select.ExecuteScalar();
            select.Dispose();
            // No row means the version table was just created. A row is inserted so the final
            // UPDATE has a row to change, while dbVersion below is still taken as 0 so that every
            // step runs.
            if (current == null)
            {
                var insert = new SQLiteCommand("INSERT INTO DbVersion (Id, Version) VALUES (1, @version)", conn);
                insert.Parameters.AddWithValue("@version", CurrentDbVersion);
                insert.ExecuteNonQuery();
                insert.Dispose();
            }

            // ExecuteScalar returned null when no row matched; otherwise the stored value is
            // converted to int.
            int dbVersion = current == null ? 0 : Convert.ToInt32(current);


            // migrations
            if (dbVersion < 1)
            {
                dbVersion = 1; // initial DB version
            }
            // The steps are separate ifs, not else-ifs, so a database at any older version passes
            // through each remaining step in turn, each one raising dbVersion for the next check.
            if (dbVersion < 2)
            {
                CreateSettingsTable(conn);
                dbVersion = 2;
            }
            // Steps 3 and 4 use CREATE TABLE without IF NOT EXISTS, so they depend on the stored
            // version to make them run only once per database file.
            if (dbVersion < 3)
            {
                CreateBasicTables1(conn);
                dbVersion = 3;
            }
            if (dbVersion < 4)
            {
                CreateTicketsForPrinting(conn);
                dbVersion = 4;
            }

            // Written even when no step ran. At this point dbVersion is the highest step in the
            // chain, so a fresh database ends at 4 after starting from the inserted initial row.
            var update = new SQLiteCommand("UPDATE DbVersion SET Version = @v WHERE Id = 1", conn);
            update.Parameters.AddWithValue("@v", dbVersion);
            update.ExecuteNonQuery();
            update.Dispose();
        }
        /// <summary>
        /// Schema step 4 adds one row per ticket to print, tied to a receipt by receipt_id;
        /// eventStart holds a round-trip "o" date string or NULL.
        /// </summary>
        private void CreateTicketsForPrinting(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand(@"
        CREATE TABLE ""ticket_for_printing"" (
            ""id"" INTEGER PRIMARY KEY AUTOINCREMENT,
            ""name"" TEXT,
            ""event_name"" TEXT,
            ""place_name"" TEXT,
            ""ticketset_name"" TEXT,
            ""price_name"" TEXT,
            ""price"" NUMERIC,
            ""ticket_name"" TEXT,
            ""currency"" TEXT,
            ""eventStart"" TEXT,
            ""code"" TEXT,
            ""ticketLayout"" TEXT,
            ""receipt_id"" INTEGER
        );
    ", conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Schema step 3 adds shifts, receipts and receipt items. Receipts point to a shift through
        /// shift_id and items point to a receipt through receipt_id, with no foreign key
        /// constraints, and the two indexes back the lookups in ReceiptsOfShift and
        /// ReceiptItemsOfReceiptId.
        /// </summary>
        private void CreateBasicTables1(SQLiteConnection conn)
        {
            // Timestamps are TEXT columns; the code writes them with ToString("o") and parses them
            // back with DateTimeStyles.RoundtripKind.
            using (var cmd = new SQLiteCommand(@"CREATE TABLE ""shifts"" (""id"" INTEGER PRIMARY KEY AUTOINCREMENT, ""created_on"" TEXT, ""closed_on"" TEXT);", conn))
            {
                cmd.ExecuteNonQuery();
            }
            using (var cmd = new SQLiteCommand(@"CREATE TABLE ""receipts"" (""id"" INTEGER PRIMARY KEY AUTOINCREMENT, ""shift_id"" INTEGER, ""number"" INTEGER, ""payment_method"" TEXT, ""created_on"" TEXT);", conn))
            {
                cmd.ExecuteNonQuery();
            }

            using (var cmd = new SQLiteCommand(@"CREATE TABLE ""receipt_items"" (""id"" INTEGER PRIMARY KEY AUTOINCREMENT, ""receipt_id"" INTEGER, ""name"" TEXT, ""amount"" INTEGER, ""price_without_vat"" NUMERIC, ""price_with_vat"" NUMERIC, ""vat"" NUMERIC, ""vat_rate"" NUMERIC, ""price_with_vat_total"" NUMERIC);", conn))
            {
                cmd.ExecuteNonQuery();
            }

            // IF NOT EXISTS lets the index statements run again without error, unlike the CREATE
            // TABLE statements above them.
            using (var cmd = new SQLiteCommand("CREATE INDEX IF NOT EXISTS \"idx_receipts_shift_id\" ON \"receipts\" (\"shift_id\");", conn))
            {
                cmd.ExecuteNonQuery();
            }

            using (var cmd = new SQLiteCommand("CREATE INDEX IF NOT EXISTS \"idx_receipt_items_receipt_id\" ON \"receipt_items\" (\"receipt_id\");", conn))
            {
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Schema step 2 adds key/value settings, with Key as the primary key so each key has at
        /// most one row.
        /// </summary>
        private void CreateSettingsTable(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand(
                "CREATE TABLE IF NOT EXISTS AppSettings (Key TEXT PRIMARY KEY, Value TEXT NOT NULL);", conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// INSERT OR REPLACE turns a write to an existing key into a replacement of that row, so
        /// repeated calls for the same key keep only the latest value.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)", conn))
                {
                    cmd.Parameters.AddWithValue("@k", key);
                    cmd.Parameters.AddWithValue("@v", value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns null when the key has no row, because ExecuteScalar yields null and the as-cast
        /// passes it through; a stored value that is not text would also come back as null.
        /// </summary>
        public string GetSetting(string key)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand("SELECT Value FROM AppSettings WHERE Key = @k", conn))
                {
                    cmd.Parameters.AddWithValue("@k", key);
                    return cmd.ExecuteScalar() as string;
                }
            }
        }

        /// <summary>
        /// Inserts the shift and writes the new row id back to shift.id, taken from
        /// last_insert_rowid() in the same command and connection. A null closedOn is stored as
        /// NULL, which GetOpenShift treats as an open shift.
        /// </summary>
        public void ShiftInsert(Shift shift)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO shifts (created_on, closed_on)
VALUES (@created_on, @closed_on);
SELECT last_insert_rowid();
";

                    cmd.Parameters.AddWithValue("@created_on", shift.createdOn.ToString("o"));
                    cmd.Parameters.AddWithValue("@closed_on", shift.closedOn.HasValue ? (object)shift.closedOn.Value.ToString("o") : DBNull.Value);
                    shift.id = Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
        }
        /// <summary>
        /// Null strings are stored as empty strings rather than NULL, and a missing eventStart is
        /// stored as NULL. The new row id from last_insert_rowid() is written back to
        /// ticketForPrinting.id.
        /// </summary>
        public void TicketForPrintingInsert(TicketForPrinting ticketForPrinting)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO ticket_for_printing 
(
    name,
    event_name,
    place_name,
    ticketset_name,
    price_name,
    price,
    ticket_name,
    currency,
    eventStart,
    code,
    ticketLayout,
    receipt_id
)
VALUES 
(
    @name,
    @event_name,
    @place_name,
    @ticketset_name,
    @price_name,
    @price,
    @ticket_name,
    @currency,
    @eventStart,
    @code,
    @ticketLayout,
    @receipt_id
);
SELECT last_insert_rowid();
";

                    cmd.Parameters.AddWithValue("@name", ticketForPrinting.name ?? "");
                    cmd.Parameters.AddWithValue("@event_name", ticketForPrinting.event_name ?? "");
                    cmd.Parameters.AddWithValue("@place_name", ticketForPrinting.place_name ?? "");
                    cmd.Parameters.AddWithValue("@ticketset_name", ticketForPrinting.ticketset_name ?? "");
                    cmd.Parameters.AddWithValue("@price_name", ticketForPrinting.price_name ?? "");
                    cmd.Parameters.AddWithValue("@price", ticketForPrinting.price); // decimal se uloží přímo
                    cmd.Parameters.AddWithValue("@ticket_name", ticketForPrinting.ticket_name ?? "");
                    cmd.Parameters.AddWithValue("@currency", ticketForPrinting.currency ?? "");
                    cmd.Parameters.AddWithValue("@eventStart", ticketForPrinting.eventStart.HasValue ? (object)ticketForPrinting.eventStart.Value.ToString("o") : DBNull.Value);
                    cmd.Parameters.AddWithValue("@code", ticketForPrinting.code ?? "");
                    cmd.Parameters.AddWithValue("@ticketLayout", ticketForPrinting.ticketLayout ?? "");
                    cmd.Parameters.AddWithValue("@receipt_id", ticketForPrinting.receipt_id);

                    ticketForPrinting.id = Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Returns the shift with the highest id if its closedOn is null. If there are no shifts or
        /// that shift is closed, it inserts a new Shift and returns it with its new id, so closing
        /// a shift through ShiftUpdate makes the next call start a new one.
        /// </summary>
        internal Shift GetOpenShift()
        {
            Shift shift = GetLastShift();
            if (shift == null || shift.closedOn != null)
            {
                Shift newShift = new Shift();
                ShiftInsert(newShift);
                return newShift;
            }
            return shift;
        }

        /// <summary>
        /// Reads only the row with the highest id and returns null for an empty table. SQLite
        /// matches table and column names regardless of case, so Shifts and Created_On resolve to
        /// the lowercase names created in step 3.
        /// </summary>
        private Shift GetLastShift()
        {
            Shift shift = null;

            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT Id, Created_On, Closed_On FROM Shifts ORDER BY Id DESC LIMIT 1", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        shift = new Shift();
                        shift.id = reader.GetInt32(0);
                        // RoundtripKind keeps the DateTimeKind encoded by the "o" format, so a UTC
                        // value written by ShiftInsert reads back as UTC rather than as local
                        // time.
                        shift.createdOn = DateTime.Parse(reader.GetString(1), null, DateTimeStyles.RoundtripKind);
                        if (!reader.IsDBNull(2))
                            shift.closedOn = DateTime.Parse(reader.GetString(2), null, DateTimeStyles.RoundtripKind);
                        else
                            shift.closedOn = null;
                    }
                }
            }

            return shift;
        }

        /// <summary>
        /// Numbering continues across shifts because the last receipt is taken by highest id,
        /// whatever its shift. Example: a last number of 41 gives 42, and an empty receipts table
        /// gives 1.
        /// </summary>
        internal long GetNewReceiptNumber()
        {
            Receipt lastReceipt = ReceiptGetLast();
            if (lastReceipt == null) return 1;
            return lastReceipt.number + 1;
        }

        /// <summary>
        /// Returns the receipt with the highest id, or null when the table is empty;
        /// GetNewReceiptNumber builds the next number from it.
        /// </summary>
        private Receipt ReceiptGetLast()
        {
            Receipt receipt = null;
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(
                    "SELECT id, shift_id, number, payment_method, created_on FROM receipts ORDER BY id DESC LIMIT 1",
                    conn))
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        receipt = new Receipt
                        {
                            id = reader.GetInt32(0),
                            shift_id = reader.GetInt32(1),
                            number = reader.GetInt32(2),
                            payment_method = reader.GetString(3),
                            createdOn = DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind)
                        };
                    }
                }
            }

            return receipt;
        }

        /// <summary>
        /// Stores createdOn as an "o" string and writes the row id from last_insert_rowid() back to
        /// receipt.id, which is the id that receipt items and ticket rows reference through
        /// receipt_id.
        /// </summary>
        internal void ReceiptInsert(Receipt receipt)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO receipts (shift_id, number, payment_method, created_on)
VALUES (@shift_id, @number, @payment_method, @created_on);
SELECT last_insert_rowid();
";

                    cmd.Parameters.AddWithValue("@shift_id", receipt.shift_id);
                    cmd.Parameters.AddWithValue("@number", receipt.number);
                    cmd.Parameters.AddWithValue("@payment_method", receipt.payment_method);
                    cmd.Parameters.AddWithValue("@created_on", receipt.createdOn.ToString("o"));

                    // ExecuteScalar vrací poslední vložené ID
                    object result = cmd.ExecuteScalar();
                    receipt.id = Convert.ToInt64(result);
                }
            }
        }

        /// <summary>
        /// Writes the item's fields and stores the new row id on item.id through the trailing
        /// SELECT last_insert_rowid().
        /// </summary>
        internal void ReceiptItemInsert(ReceiptItem item)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO receipt_items
(
    receipt_id,
    name,
    amount,
    price_without_vat,
    price_with_vat,
    vat,
    vat_rate,
    price_with_vat_total,
    receipt_id
)
VALUES
(
    @receipt_id,
    @name,
    @amount,
    @price_without_vat,
    @price_with_vat,
    @vat,
    @vat_rate,
    @price_with_vat_total,
    @receipt_id
);
SELECT last_insert_rowid();
";

                    cmd.Parameters.AddWithValue("@receipt_id", item.receipt_id);
                    cmd.Parameters.AddWithValue("@name", item.name);
                    cmd.Parameters.AddWithValue("@amount", item.amount);
                    cmd.Parameters.AddWithValue("@price_without_vat", item.price_without_vat);
                    cmd.Parameters.AddWithValue("@price_with_vat", item.price_with_vat);
                    cmd.Parameters.AddWithValue("@vat", item.vat);
                    cmd.Parameters.AddWithValue("@vat_rate", item.vat_rate);
                    cmd.Parameters.AddWithValue("@price_with_vat_total", item.price_with_vat_total);
                    cmd.Parameters.AddWithValue("@receipt_id", item.receipt_id);

                    object result = cmd.ExecuteScalar();
                    item.id = Convert.ToInt64(result);
                }
            }
        }

        /// <summary>
        /// Looks up one receipt by primary key and returns null if no row has that id.
        /// </summary>
        internal Receipt ReceiptGet(long id)
        {
            Receipt receipt = null;

            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(
                    "SELECT id, shift_id, number, payment_method, created_on FROM receipts WHERE id = @id",
                    conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            receipt = new Receipt
                            {
                                id = reader.GetInt64(0),
                                shift_id = reader.GetInt64(1),
                                number = reader.GetInt64(2),
                                payment_method = reader.GetString(3),
                                createdOn = DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind)
                            };
                        }
                    }
                }
            }

            return receipt;
        }

        /// <summary>
        /// Returns every item whose receipt_id matches, or an empty list if there are none. The
        /// query has no ORDER BY, so the row order is whatever SQLite returns.
        /// </summary>
        internal List<ReceiptItem> ReceiptItemsOfReceiptId(long id)
        {
            List<ReceiptItem> items = new List<ReceiptItem>();

            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(
                    @"SELECT id, receipt_id, name, amount, price_without_vat,
                     price_with_vat, vat, vat_rate, price_with_vat_total
              FROM receipt_items
              WHERE receipt_id = @receipt_id", conn))
                {
                    cmd.Parameters.AddWithValue("@receipt_id", id);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The receipt id is passed through the ReceiptItem constructor and the
                            // remaining fields are set by the initializer. amount is declared as
                            // an INTEGER column but is read with GetDecimal.
                            var item = new ReceiptItem(reader.GetInt64(1))
                            {
                                id = reader.GetInt64(0),
                                name = reader.GetString(2),
                                amount = reader.GetDecimal(3),
                                price_without_vat = reader.GetDecimal(4),
                                price_with_vat = reader.GetDecimal(5),
                                vat = reader.GetDecimal(6),
                                vat_rate = reader.GetDecimal(7),
                                price_with_vat_total = reader.GetDecimal(8)
                            };

                            items.Add(item);
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Overwrites both timestamps of the row with shift.id. Setting closedOn closes the shift
        /// as far as GetOpenShift is concerned, and a null closedOn writes NULL, which makes the
        /// shift count as open again.
        /// </summary>
        internal void ShiftUpdate(Shift shift)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
UPDATE shifts
SET created_on = @created_on,
    closed_on  = @closed_on
WHERE id = @id;
";

                    cmd.Parameters.AddWithValue("@id", shift.id);
                    cmd.Parameters.AddWithValue("@created_on", shift.createdOn.ToString("o"));
                    cmd.Parameters.AddWithValue("@closed_on", shift.closedOn.HasValue ? (object)shift.closedOn.Value.ToString("o") : DBNull.Value);

                    cmd.ExecuteNonQuery(); // Nevrací ID
                }
            }
        }

        /// <summary>
        /// Returns the shift's receipts sorted by receipt number, or an empty list when the shift
        /// has none.
        /// </summary>
        internal List<Receipt> ReceiptsOfShift(long shiftId)
        {
            var receipts = new List<Receipt>();

            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(@"
            SELECT id, shift_id, number, payment_method, created_on
            FROM receipts
            WHERE shift_id = @shiftId
            ORDER BY number ASC;", conn))
                {
                    cmd.Parameters.AddWithValue("@shiftId", shiftId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var receipt = new Receipt();
                            receipt.id = reader.GetInt64(0);
                            receipt.shift_id = reader.GetInt64(1);
                            receipt.number = reader.GetInt64(2);
                            receipt.payment_method = reader.GetString(3);
                            receipt.createdOn = DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind);

                            receipts.Add(receipt);
                        }
                    }
                }
            }

            return receipts;
        }

        /// <summary>
        /// Sorts all receipts by id in descending order and reads only the first row, so it returns
        /// the newest receipt, or null when there are none.
        /// </summary>
        internal Receipt GetLastReceipt()
        {
            Receipt receipt = null;

            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand("SELECT id, shift_id, number, payment_method, created_on FROM receipts ORDER BY id DESC", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        receipt = new Receipt
                        {
                            id = reader.GetInt64(0),
                            shift_id = reader.GetInt64(1),
                            number = reader.GetInt64(2),
                            payment_method = reader.GetString(3),
                            createdOn = DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind)
                        };
                    }
                }
            }

            return receipt;
        }

        /// <summary>
        /// Returns the receipt's ticket rows in insertion order (ascending id). NULL text is mapped
        /// to "", a NULL price to 0.00m and a NULL eventStart to null.
        /// </summary>
        internal List<TicketForPrinting> GetTicketsForPrintingForReceiptId(long receiptId)
        {
            List<TicketForPrinting> tickets = new List<TicketForPrinting>();

            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(@"
SELECT 
    id,
    receipt_id,
    name,
    event_name,
    place_name,
    ticketset_name,
    price_name,
    price,
    ticket_name,
    currency,
    eventStart,
    code,
    ticketLayout
FROM ticket_for_printing
WHERE receipt_id = @receiptId
ORDER BY id ASC;", conn))
                {
                    cmd.Parameters.AddWithValue("@receiptId", receiptId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // price is read through GetValue and Convert.ToDecimal because a
                            // NUMERIC column can return an integer or a floating-point value,
                            // depending on what was stored.
                            var ticket = new TicketForPrinting
                            {
                                id = reader.GetInt64(0),
                                receipt_id = reader.GetInt64(1),
                                name = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                event_name = reader.IsDBNull(3) ? "" : reader.GetString(3),
                                place_name = reader.IsDBNull(4) ? "" : reader.GetString(4),
                                ticketset_name = reader.IsDBNull(5) ? "" : reader.GetString(5),
                                price_name = reader.IsDBNull(6) ? "" : reader.GetString(6),
                                price = reader.IsDBNull(7) ? 0.00m : Convert.ToDecimal(reader.GetValue(7)),
                                ticket_name = reader.IsDBNull(8) ? "" : reader.GetString(8),
                                currency = reader.IsDBNull(9) ? "" : reader.GetString(9),
                                eventStart = reader.IsDBNull(10) ? (DateTime?)null : DateTime.Parse(reader.GetString(10), null, DateTimeStyles.RoundtripKind),
                                code = reader.IsDBNull(11) ? "" : reader.GetString(11),
                                ticketLayout = reader.IsDBNull(12) ? "" : reader.GetString(12)
                            };

                            tickets.Add(ticket);
                        }
                    }
                }
            }

            return tickets;
        }

    }
}

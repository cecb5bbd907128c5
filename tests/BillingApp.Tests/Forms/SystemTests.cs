/*
 * Tests the System screens against the shared database. Each test drives a form inside Ui.Run and
 * waits on Ui.Until or on a message. It then checks the effect through the same services and
 * helpers the rest of the program uses. Tests that change settings read the old values first and
 * write them back in a finally block, so later tests see the shop as it was. Portal-backed screens
 * are expected to show the portal refusal message, since no portal is reachable here.
 */
using System.Data;
using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Reports;
using BillingApp.Services;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

/// <summary>The System screens: settings, backup, SQL console, bill numbers, designs, billing columns, portal admin.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class SystemTests
{
    /// <summary>
    /// Shown by portal-backed screens when they cannot reach the portal. Tests count how often it
    /// appears.
    /// </summary>
    private const string PortalRefusal = "Sign in again so the app can reach the DorreVia server.";

    /// <summary>
    /// Waits until any collected message starts with the given text.
    /// </summary>
    private static Task Message(string start) => Ui.Until(() => Ui.Messages.Any(m => m.StartsWith(start)));

    [Fact]
    public void Settings_saved_on_the_settings_screen_are_read_by_the_code_that_uses_them()
    {
        var repo = AppServices.AppSettingsRepository;
        // Every setting this test may change; each is read before the form opens and restored in
        // the finally block.
        var keys = new[] { StickerPrintSettings.KeyStickersPerRow, "BillingColWidth_Qty", "BillingGstCalculationMode",
            "RewardAmountFor100Points", "RewardPointsPerHundred", "RewardPointsRedeemPerRupee", "HomeScreen" };
        Ui.Run(async () =>
        {
            var before = new List<string>();
            foreach (var k in keys) before.Add(await repo.GetValueAsync(k));
            // Setting HomeScreen beforehand lets the test check that saving the form keeps a value
            // it did not touch.
            await repo.SetValueAsync("HomeScreen", "Billing");
            var saved = 0;
            // Counts NavigationSettingsSaved events; only the second save writes, so exactly one
            // is expected.
            EventHandler onSaved = (_, _) => saved++;
            SettingsForm.NavigationSettingsSaved += onSaved;
            try
            {
                using (var form = new SettingsForm())
                {
                    form.Show();
                    // This click happens before loading ends, so nothing is written. That is why
                    // saved ends at 1.
                    Button(form, "Save settings").PerformClick(); // while the settings still load: nothing is written
                    var perRow = Find<NumericUpDown>(form, StickerPrintSettings.KeyStickersPerRow);
                    var lastLoaded = Find<NumericUpDown>(form, "BillReportColWidth_PaymentMode");
                    // Waits for the first field and for the last field loaded to hold their
                    // expected values (3 and 108), so the edits below are not overwritten by the
                    // load.
                    await Ui.Until(() => perRow.Value == 3 && lastLoaded.Value == 108);
                    perRow.Value = 2;
                    Find<NumericUpDown>(form, "BillingColWidth_Qty").Value = 90;
                    Find<ComboBox>(form, "BillingGstCalculationMode").SelectedIndex = 1;
                    var earnRule = Find<NumericUpDown>(form, "RewardAmountFor100Points");
                    // Typing 1 leaves the value at 100, as the assert below shows.
                    earnRule.Text = "1";
                    Assert.Equal(100, earnRule.Value);
                    earnRule.Value = 2000;
                    Button(form, "Save settings").PerformClick();
                    await Message("Settings saved.");
                }

                Assert.Equal("Billing", await repo.GetValueAsync("HomeScreen"));
                Assert.Equal(1, saved);
                Assert.Equal(2, (await StickerPrintSettings.LoadAsync(repo)).StickersPerRow);
                Assert.Equal(90, (await BillingGridColumnSettings.LoadWidthsAsync())["Qty"]);
                // Index 1 of the GST mode box is stored as a value that parses to Exclusive.
                Assert.Equal(GstCalculationMode.Exclusive, GstCalculationHelper.Parse(await repo.GetValueAsync("BillingGstCalculationMode")));
                // Only the earn amount changed to 2000; the other two reward settings keep 5 and
                // 20.
                Assert.Equal(("2000", "5", "20"), (await repo.GetValueAsync("RewardAmountFor100Points"),
                    await repo.GetValueAsync("RewardPointsPerHundred"), await repo.GetValueAsync("RewardPointsRedeemPerRupee")));

                using var again = new SettingsForm();
                again.Show();
                var perRowAgain = Find<NumericUpDown>(again, StickerPrintSettings.KeyStickersPerRow);
                // A fresh form must load the saved value 2 back.
                await Ui.Until(() => perRowAgain.Value == 2);
            }
            finally
            {
                SettingsForm.NavigationSettingsSaved -= onSaved;
                for (var i = 0; i < keys.Length; i++) await repo.SetValueAsync(keys[i], before[i]);
            }
        });
    }

    [Fact]
    public void A_backup_written_on_the_backup_screen_restores_the_data_as_it_was()
    {
        // A unique temporary folder keeps the backup file apart from other runs; it is deleted in
        // the finally block.
        var folder = Path.Combine(Path.GetTempPath(), "billingapp-backupform-" + Shop.Tag());
        // One second earlier, so safety copies made by the restore during this test are caught by
        // the creation-time check even at the edge of a second.
        var started = DateTime.Now.AddSeconds(-1);
        var repo = AppServices.AppSettingsRepository;
        try
        {
            Ui.Run(async () =>
            {
                await repo.SetValueAsync("BackupFormProbe", "before");
                using var form = new DatabaseForm();
                form.Show();
                var backupBox = Descendants(form).OfType<GroupBox>().Single(g => g.Text == "Back up");
                var restoreBox = Descendants(form).OfType<GroupBox>().Single(g => g.Text == "Restore");
                var folderText = backupBox.Controls.OfType<TextBox>().Single();
                var fileText = restoreBox.Controls.OfType<TextBox>().Single();
                // The backup folder box is filled during loading; it is replaced only after that,
                // so the load does not overwrite it.
                await Ui.Until(() => folderText.Text.Length > 0);

                folderText.Text = folder;
                backupBox.Controls.OfType<CheckBox>().Single().Checked = false;
                Button(form, "Back up now").PerformClick();
                await Message("Backup completed.");
                // The backup puts its file path into the restore box, and that file must lie in
                // the chosen folder.
                Assert.True(File.Exists(fileText.Text));
                Assert.Equal(folder, Path.GetDirectoryName(fileText.Text));

                // Changed after the backup, so the restore must bring back "before".
                await repo.SetValueAsync("BackupFormProbe", "after");
                Button(form, "Restore").PerformClick();
                await Message("Data restored for all PCs.");
                Assert.Equal("before", await repo.GetValueAsync("BackupFormProbe"));
            }, timeoutSeconds: 180);
        }
        finally
        {
            try { Directory.Delete(folder, recursive: true); } catch (DirectoryNotFoundException) { }
            // Only safety copies created since this test started are deleted; older ones are left.
            foreach (var f in Directory.GetFiles(BackupService.GetAutoBackupLocalFolder(), "before_restore_*" + BackupService.FileExtension))
                if (File.GetCreationTime(f) >= started) File.Delete(f);
        }
    }

    [Fact]
    public void The_sql_console_shows_the_rows_of_a_select_and_the_error_of_a_bad_statement()
    {
        var key = "SqlConsoleF5_" + Shop.Tag();
        // A unique setting key with an empty value, so the update below can be counted by its
        // appended characters.
        ShopDatabase.Exec($"INSERT INTO AppSettings (SettingKey, SettingValue) VALUES ('{key}', '')");
        Ui.Run(async () =>
        {
            using var form = new DatabaseSqlConsoleForm();
            form.Show();
            var sql = Descendants(form).OfType<TextBox>().Single();
            var grid = Descendants(form).OfType<DataGridView>().Single();
            var run = Button(form, "Run (F5)");

            sql.Text = "SELECT SettingKey, SettingValue FROM AppSettings WHERE SettingKey IN ('InvoiceDueDays', 'BillShareMode') ORDER BY SettingKey";
            run.PerformClick();
            await Ui.Until(() => grid.DataSource is DataTable);
            // Rows are shown in ORDER BY order as key=value pairs.
            Assert.Equal(new[] { "BillShareMode=Print", "InvoiceDueDays=30" },
                grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value}={r.Cells[1].Value}"));

            // F5 pressed again while the statement runs does not run it a second time.
            sql.Text = $"UPDATE AppSettings SET SettingValue = CONCAT(SettingValue, 'x') WHERE SettingKey = '{key}'";
            Press(form, Keys.F5);
            Press(form, Keys.F5);
            await Ui.Until(() => run.Enabled);
            // After the button is enabled again, one more second passes so a second run, had there
            // been one, would already show in the value.
            await Task.Delay(1000);
            // One run appends one "x"; two runs would give "xx".
            Assert.Equal("x", Shop.Scalar($"SELECT SettingValue FROM AppSettings WHERE SettingKey = '{key}'"));

            sql.Text = "SELEC * FROM AppSettings";
            run.PerformClick();
            await Message("You have an error in your SQL syntax");
            // A failed statement leaves the grid with no data source.
            Assert.Null(grid.DataSource);
        });
    }

    [Fact]
    public void The_bill_number_series_set_on_the_screen_gives_the_next_bill_and_return_numbers()
    {
        var repo = AppServices.AppSettingsRepository;
        Ui.Run(async () =>
        {
            var keys = new[] { BillDocumentNumbers.InvoiceNextKey, BillDocumentNumbers.SalesReturnNextKey, BillDocumentNumbers.SalesReturnPrefixKey };
            var before = new List<string>();
            foreach (var k in keys) before.Add(await repo.GetValueAsync(k));
            try
            {
                // 500 above the highest used bill number, so the next number cannot clash with one
                // already issued.
                var next = await AppServices.InvoiceRepository.GetMaxInvoiceSequenceAsync() + 500;
                using var form = new BillNumberSettingsForm();
                form.Show();
                await Ui.Until(() => Descendants(form).OfType<Label>().Any(l => l.Text.StartsWith("Highest sales bill number")));
                Get<NumericUpDown>(form, "_numBill").Value = next;
                Get<NumericUpDown>(form, "_numReturn").Value = 7;
                Get<TextBox>(form, "_txtReturnPrefix").Text = "RT";
                Button(form, "Save").PerformClick();
                await Message("Sequences saved.");

                // The next invoice number is exactly the value set on the screen.
                Assert.Equal(next.ToString(), await AppServices.BillingService.GetNextInvoiceNumberAsync());
                // Reserving a return number joins the prefix and the sequence: "RT" + 7 gives
                // "RT7".
                Assert.Equal("RT7", await BillDocumentNumbers.ReserveFormattedAsync(repo, BillDocumentNumbers.SalesReturnNextKey,
                    BillDocumentNumbers.SalesReturnPrefixKey, BillDocumentNumbers.SalesReturnDefaultPrefix));
            }
            finally
            {
                for (var i = 0; i < keys.Length; i++) await repo.SetValueAsync(keys[i], before[i]);
            }
        });
    }

    [Fact]
    public void An_invoice_design_saved_in_the_editor_renders_to_html_and_the_design_list_meets_the_portal_refusal()
    {
        Ui.Run(async () =>
        {
            // A design record with one text block; the editor below edits it in place.
            var record = new BillDesignRecord { Name = "New invoice design" };
            record.Body["sections"]!["textBlocks"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
            {
                ["title"] = "Terms", ["placement"] = "belowTotals", ["visible"] = true, ["html"] = "<p>No returns</p>",
            });
            // Handles the editor once ShowDialog opens it: it renames the block through a nested
            // handler, sets name, page size and title, and saves.
            Ui.OnOpen<BillDesignEditForm>(async dlg =>
            {
                var name = Field<TextBox>(dlg, "Design name");
                await Ui.Until(() => name.Text == "New invoice design");
                // The text block dialog opens without its browser engine (none on this machine): it still edits the block.
                Ui.OnOpen<BillTextBlockDialog>(async block =>
                {
                    var title = Field<TextBox>(block, "Block name");
                    await Ui.Until(() => title.Text == "Terms");
                    title.Text = "Shop terms";
                    Button(block, "OK").PerformClick();
                });
                Get<ListBox>(dlg, "_blocks").SelectedIndex = 0;
                Button(dlg, "Edit").PerformClick();
                name.Text = "Counter bill";
                Field<ComboBox>(dlg, "Page size").SelectedItem = "80mm";
                Field<TextBox>(dlg, "Invoice title").Text = "CASH BILL";
                Button(dlg, "Save invoice design").PerformClick();
            });
            // ShowDialog returns only after the handler has saved and closed the dialog.
            using (var editor = new BillDesignEditForm(record))
                Assert.Equal(DialogResult.OK, editor.ShowDialog());

            Assert.Equal("Counter bill", record.Name);
            Assert.Equal("80mm", record.Body["print"]?["paperSize"]?.ToString());
            // The sample HTML uses built-in sample lines (Rice 1kg is one) and prints the amount
            // in words.
            var html = await BillDesignPrint.SampleHtmlAsync(record.Body);
            Assert.Contains("CASH BILL", html);
            Assert.Contains("Rice 1kg", html);
            Assert.Contains("Amount in words:</b> Rupees one hundred and seventy nine only", html);
            // The text block dialog showed this message when its editor engine failed to start.
            Assert.Contains(Ui.Messages, m => m.StartsWith("The text editor could not start: "));
            var block = (System.Text.Json.Nodes.JsonObject)record.Body["sections"]!["textBlocks"]![0]!;
            Assert.Equal(("Shop terms", "belowTotals", "<p>No returns</p>"), (block["title"]!.ToString(), block["placement"]!.ToString(), block["html"]!.ToString()));

            // A credit customer's bill: 100 billed, 40 paid, 560 due after it, so 500 was due before it.
            var credit = BillDesignHtml.Render(record.Body, new ThermalPrinterHelper.ThermalReceiptRequest
            {
                FinalAmount = 100m, ActualPaid = 40m, CustomerOutstandingBalanceAfter = 560m,
            }, new BillDesignContext());
            Assert.Contains($"<td>Balance due</td><td class=\"right\">{500m:0.00}</td>", credit);
            Assert.Contains($"<td>Total to pay</td><td class=\"right\">{600m:0.00}</td>", credit);

            // The design list is opened as a SuperAdmin; the role is reset in the finally block so
            // later tests are unaffected.
            SessionUser.Role = "SuperAdmin";
            try
            {
                using var list = new BillDesignsForm();
                list.Show();
                // Loading the list meets the portal refusal once.
                await Message(PortalRefusal);
                Ui.OnOpen<BillDesignEditForm>(async dlg =>
                {
                    var name = Field<TextBox>(dlg, "Design name");
                    await Ui.Until(() => name.Text == "New invoice design");
                    Button(dlg, "Save invoice design").PerformClick();
                });
                Button(list, "Add invoice design").PerformClick();
                // The save from Add meets it a second time, so two refusals mean the save was
                // tried and refused.
                await Ui.Until(() => Ui.Messages.Count(m => m == PortalRefusal) == 2);
            }
            finally
            {
                SessionUser.Role = "";
            }
        });
    }

    [Fact]
    public void A_sticker_template_made_in_the_editor_is_sent_to_the_portal_which_refuses_it()
    {
        // The sticker screen is opened as a SuperAdmin; the role is cleared in the finally block
        // even if the test fails.
        SessionUser.Role = "SuperAdmin";
        try
        {
            Ui.Run(async () =>
            {
                using var form = new StickerTemplatesForm();
                form.Show();
                await Message(PortalRefusal);

                System.Text.Json.Nodes.JsonObject? body = null;
                Ui.OnOpen<StickerTemplateEditDialog>(dlg =>
                {
                    Field<TextBox>(dlg, "Name").Text = "Shelf label";
                    Field<NumericUpDown>(dlg, "Width (mm)").Value = 60;
                    // Keeps the dialog's JSON body so it can be checked and rendered after the
                    // portal refuses the save.
                    body = dlg.Body;
                    Button(dlg, "Save sticker template").PerformClick();
                });
                Button(form, "Add sticker template").PerformClick();
                // One refusal comes from loading the list and the second from saving the new
                // template.
                await Ui.Until(() => Ui.Messages.Count(m => m == PortalRefusal) == 2);

                Assert.Equal(60d, (double)body!["widthMm"]!);
                // A new template carries five elements, judging by this check.
                Assert.Equal(5, ((System.Text.Json.Nodes.JsonArray)body["elements"]!).Count);
                using var sticker = StickerTemplatePrinter.Render(body, StickerTemplatesForm.SamplePayload(), 203);
                // 60 mm at 203 dots per inch: 60 / 25.4 × 203 ≈ 479.5, rounded to 480 pixels.
                Assert.Equal((int)Math.Round(60 / 25.4 * 203), sticker.Width);
                // The barcode element (3 mm in, 12 mm down, 44 x 10 mm) is drawn at its height.
                int Px(double mm) => (int)Math.Round(mm / 25.4 * 203);
                // Scans the barcode area, rows 96 to 175 and columns 24 to 375, and counts rows
                // that have any dark pixel (red channel below 128).
                var barRows = Enumerable.Range(Px(12), Px(10)).Count(y => Enumerable.Range(Px(3), Px(44)).Any(x => sticker.GetPixel(x, y).R < 128));
                // At least Px(9) = 72 of those 80 rows must be dark, so the bars fill most of
                // their 10 mm height.
                Assert.True(barRows >= Px(9), $"the barcode is {barRows} px high");
            });
        }
        finally
        {
            SessionUser.Role = "";
        }
    }

    [Fact]
    public void A_billing_column_added_on_the_screen_is_in_the_list_the_billing_grid_reads_and_a_duplicate_is_refused()
    {
        Ui.Run(async () =>
        {
            using var form = new BillingColumnsForm();
            form.Show();
            // The form has one text box for the column name and one grid of added columns.
            var name = Descendants(form).OfType<TextBox>().Single();
            var grid = Descendants(form).OfType<DataGridView>().Single();
            await Ui.Until(() => form.Visible);

            name.Text = "Colour";
            Button(form, "Add").PerformClick();
            // The test expects an empty list at the start, so one row means the add was saved.
            await Ui.Until(() => grid.Rows.Count == 1);
            await BillingCustomColumns.EnsureLoadedAsync();
            var column = Assert.Single(BillingCustomColumns.All);
            // The id is the label in lower case with the "cx_" prefix.
            Assert.Equal(("cx_colour", "Colour"), (column.Id, column.Label));

            // Differs only in case from the existing column and is still refused as a duplicate.
            name.Text = "colour";
            Button(form, "Add").PerformClick();
            await Message("That column is already in the list.");

            // Remove acts on the only row, leaving the list empty again.
            Button(form, "Remove").PerformClick();
            await Ui.Until(() => grid.Rows.Count == 0);
            await BillingCustomColumns.EnsureLoadedAsync();
            Assert.Empty(BillingCustomColumns.All);
        });
    }

    [Fact]
    public void The_portal_admin_screens_show_the_programs_refusal_when_the_portal_cannot_be_reached()
    {
        Ui.Run(async () =>
        {
            using (var users = new UserManagementForm())
            {
                users.Show();
                // With no portal session stored, the user screen asks for a SuperAdmin sign-in.
                await Message("Portal session missing. Sign in again as SuperAdmin.");
            }

            // A stored session makes each screen try the portal and fail to reach it; it is
            // cleared in the finally block.
            PortalSessionStore.SetSession("session-of-this-test");
            try
            {
                foreach (var screen in new Form[] { new UserManagementForm(), new RolePermissionForm(), new InstallationAdminForm() })
                {
                    // Clearing the messages before each screen makes each wait match that screen's
                    // own message.
                    Ui.Messages.Clear();
                    using (screen)
                    {
                        screen.Show();
                        await Message("Cannot reach portal API: ");
                    }
                }
            }
            finally
            {
                PortalSessionStore.Clear();
            }
        });
    }
}

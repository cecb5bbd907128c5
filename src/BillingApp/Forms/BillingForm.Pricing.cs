/*
 * Resolves typed search text to a product and keeps each billing-grid row's special-price (SP)
 * selector key in the "SpSelector" cell in step with its rate in "SpRate". A key is SpKeyMrp,
 * SpKeyCustom or a "t:<id>" type key, and GetSpRateForKey turns a key into a rate using the row's
 * MRP cell, its BaseListPrice cell or the per-product _specialPriceCache. Rows get their key and
 * rate from BindSpRowAsync, SetSpRowFromHistoricalRateAsync or RestoreSpRowFromHoldSnapshot, and
 * each of these awaits PreloadProductSpecialPriceExtrasAsync before it reads the cache.
 * CommitSpValuesOnly writes an edited rate back to the cache and hands the row to
 * PersistProductMasterPricesFromGridRowAsync. Before a save, HasLineWithMissingRate and
 * HasLinesWithZeroOrNegativeMrpOrSp check the rows, and BuildInvoiceItemFromGridRow uses SpRate as
 * the line selling price.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BillingApp.Forms
{
    public partial class BillingForm
    {
        /// <summary>
        /// Tries an exact barcode, then an item code, then a name search on the raw text, then a
        /// name search on the converted text. When nothing matches, it offers the not-found
        /// dialog's add paths. One match is returned directly, and several matches go to a picker.
        /// Returns null on blank input or when the user cancels any dialog.
        /// </summary>
        private async Task<Product> ResolveProductFromSearchAsync(string searchText)
        {
            // Blank input returns null before any repository call or dialog.
            if (string.IsNullOrWhiteSpace(searchText))
                return null;

            // The trimmed text is used for every lookup and is handed to every dialog below.
            var trimmed = searchText.Trim();
            // A barcode hit wins over an item-code hit, and a name search runs only when both
            // miss.
            var product = await AppServices.ProductRepository.GetByBarcodeAsync(trimmed);
            if (product == null)
                product = await AppServices.ProductRepository.GetByItemCodeAsync(trimmed);
            if (product != null)
                return product;

            var matches = await AppServices.ProductRepository.SearchAsync(trimmed);
            if (matches.Count == 0)
            {
                // The second search runs only when the conversion changed the text (ordinal
                // compare) and left it non-blank, so the same query is never sent twice.
                var asEnglish = ProductTanglishSearch.ConvertTypedTextForNameSearch(trimmed);
                if (!string.Equals(asEnglish, trimmed, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(asEnglish))
                    matches = await AppServices.ProductRepository.SearchAsync(asEnglish);
            }
            if (matches.Count == 0)
            {
                // The dialog gets the trimmed text; its result and its two flags decide which add
                // form, if any, opens next.
                using var notFound = new BarcodeNotFoundForm(trimmed);
                var result = notFound.ShowDialog(this);

                // OpenQuickAdd is tested before OpenAddProduct, so quick add wins if both flags
                // are set.
                if (result == DialogResult.OK && notFound.OpenQuickAdd)
                {
                    using var quick = new QuickAddProductForm(trimmed);
                    // The saved product is reloaded by id from the repository, and only when
                    // SavedProductId is a positive value.
                    if (quick.ShowDialog(this) == DialogResult.OK &&
                        quick.SavedProductId is > 0)
                    {
                        return await AppServices.ProductRepository.GetByIdAsync(quick.SavedProductId.Value);
                    }
                }
                else if (result == DialogResult.OK && notFound.OpenAddProduct)
                {
                    // A null first argument asks ProductEditForm for a new product, seeded with
                    // the search text.
                    using var addForm = new ProductEditForm(null, trimmed, false);
                    if (addForm.ShowDialog(this) == DialogResult.OK &&
                        addForm.SavedProductId is > 0)
                    {
                        return await AppServices.ProductRepository.GetByIdAsync(addForm.SavedProductId.Value);
                    }
                }

                // Reached when the dialog is cancelled, neither flag is set, or the add form did
                // not save.
                return null;
            }

            // A single match is taken without showing the picker.
            if (matches.Count == 1)
                return matches[0];

            // The picker gets every match plus the search text in quotes.
            using var pick = new ProductPickForm(matches, $"\"{trimmed}\"");
            return pick.ShowDialog() == DialogResult.OK ? pick.SelectedProduct : null;
        }

        /// <summary>
        /// Returns a key in canonical form, or null when the grid has no "SpSelector" column or the
        /// cell is empty. Values that are already keys pass through. Any other value is treated as
        /// display text, such as "Name - 12.50", and mapped by ResolveSpKeyFromDisplay.
        /// </summary>
        private string GetRowSpKey(DataGridViewRow row)
        {
            if (row.DataGridView == null || !row.DataGridView.Columns.Contains("SpSelector"))
                return null;
            var stored = row.Cells["SpSelector"].Value?.ToString()?.Trim();
            if (string.IsNullOrEmpty(stored))
                return null;
            if (stored == SpKeyMrp || stored == SpKeyCustom || stored.StartsWith("t:", StringComparison.Ordinal))
                return stored;
            return ResolveSpKeyFromDisplay(stored);
        }

        /// <summary>
        /// Builds the SP dropdown entries for a row, each with the rate GetSpRateForKey gives for
        /// its key. Rows without a positive int ProductId, and which are not bill-only rows, get an
        /// empty list.
        /// </summary>
        private IReadOnlyList<Forms.Controls.SpComboItem> BuildSpItemsForRow(DataGridViewRow row)
        {
            // Bill-only rows always get exactly Custom and MRP. MRP falls back to the current SP
            // when the row has no positive MRP: SP 40 with a blank MRP shows 40 for both.
            if (IsBillOnlyRow(row))
            {
                var bo = GetLineSellingPriceForTotals(row);
                // TryGetRowMrp leaves 0 when it fails, so the boMrp > 0 test also covers a missing
                // or unreadable MRP.
                TryGetRowMrp(row, out var boMrp);
                return new[]
                {
                    new Forms.Controls.SpComboItem { Key = SpKeyCustom, DisplayName = SpSelectorCustom, Price = bo },
                    new Forms.Controls.SpComboItem { Key = SpKeyMrp, DisplayName = SpSelectorMrp, Price = boMrp > 0 ? boMrp : bo }
                };
            }

            if (row.Cells["ProductId"].Value is not int pid || pid <= 0)
                return Array.Empty<Forms.Controls.SpComboItem>();

            var items = new List<Forms.Controls.SpComboItem>();
            // Cached type options come first, in cache order; a product missing from the cache
            // gets only the MRP and Custom entries allowed below.
            if (_specialPriceCache.TryGetValue(pid, out var pairs))
            {
                foreach (var option in pairs)
                {
                    items.Add(new Forms.Controls.SpComboItem
                    {
                        Key = option.Key,
                        DisplayName = option.DisplayName,
                        Price = GetSpRateForKey(row, pid, option.Key)
                    });
                }
            }

            // The MRP entry appears when either flag is set, not only when MRP is shown in the
            // dropdown.
            if (_showMrpInBillingSpDropdown || _allowMRPChange)
            {
                items.Add(new Forms.Controls.SpComboItem
                {
                    Key = SpKeyMrp,
                    DisplayName = SpSelectorMrp,
                    Price = GetSpRateForKey(row, pid, SpKeyMrp)
                });
            }

            // Custom is always the last entry when it is allowed.
            if (_allowCustomSpecialPrice)
            {
                items.Add(new Forms.Controls.SpComboItem
                {
                    Key = SpKeyCustom,
                    DisplayName = SpSelectorCustom,
                    Price = GetSpRateForKey(row, pid, SpKeyCustom)
                });
            }

            return items;
        }

        /// <summary>
        /// Stores a chosen key and rate on the row, then propagates the rate according to the row
        /// type. Nothing is written when the grid lacks either SP column.
        /// </summary>
        private void CommitSpValuesOnly(DataGridViewRow row, string key, decimal rate)
        {
            if (row.DataGridView == null ||
                !row.DataGridView.Columns.Contains("SpSelector") ||
                !row.DataGridView.Columns.Contains("SpRate"))
                return;
            // Negative rates are clamped to 0 before anything is stored.
            if (rate < 0)
                rate = 0;

            row.Cells["SpSelector"].Value = key;
            row.Cells["SpRate"].Value = rate;

            // For bill-only rows, choosing MRP also copies the rate into the MRP column; these
            // rows return here and are not persisted.
            if (IsBillOnlyRow(row))
            {
                if (key == SpKeyMrp)
                    row.Cells[SpSelectorMrp].Value = rate;
                return;
            }

            if (row.Cells["ProductId"].Value is int productId && productId > 0)
            {
                // When MRP is chosen but MRP change is not allowed, control reaches
                // UpdateSpCachePrice, which ignores MRP keys, so only SpRate changes.
                if (key == SpKeyMrp && _allowMRPChange)
                    row.Cells[SpSelectorMrp].Value = rate;
                else
                    UpdateSpCachePrice(productId, key, rate);
            }

            // Reached for every product row, including one whose ProductId is not a positive int.
            PersistProductMasterPricesFromGridRowAsync(row);
        }

        /// <summary>
        /// Maps display text to a key. Text after the last " - " is dropped, and the rest is
        /// matched case-insensitively against the MRP name, the Custom name, then
        /// _specialPriceTypes names. Example: "Wholesale - 45.00" becomes "Wholesale", which gives
        /// "t:3" if that type has Id 3. Unknown names give null.
        /// </summary>
        private string? ResolveSpKeyFromDisplay(string display)
        {
            if (string.IsNullOrWhiteSpace(display))
                return null;
            var name = display.Trim();
            var dash = name.LastIndexOf(" - ", StringComparison.Ordinal);
            // dash > 0 means a " - " at the very start is not treated as a rate suffix.
            if (dash > 0)
                name = name[..dash].Trim();
            if (name.Equals(SpSelectorMrp, StringComparison.OrdinalIgnoreCase))
                return SpKeyMrp;
            if (name.Equals(SpSelectorCustom, StringComparison.OrdinalIgnoreCase))
                return SpKeyCustom;
            // A null _specialPriceTypes list yields null for any name other than MRP or Custom.
            var type = _specialPriceTypes?.FirstOrDefault(t =>
                string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            return type != null ? $"t:{type.Id}" : null;
        }

        /// <summary>
        /// Splits a legacy "name-rate" label at its last '-' and reads the rate with the current
        /// culture, then the invariant culture. "Retail-12.5" gives "Retail" and 12.5. Returns
        /// false when there is no dash, the dash is first, the name is blank, or the rate does not
        /// parse. In the last case namePart is already filled.
        /// </summary>
        private static bool TryParseLegacySpLabel(string? label, out string namePart, out decimal rate)
        {
            namePart = "";
            rate = 0;
            if (string.IsNullOrWhiteSpace(label))
                return false;
            var idx = label.LastIndexOf('-');
            if (idx <= 0)
                return false;
            namePart = label[..idx].Trim();
            if (string.IsNullOrEmpty(namePart))
                return false;
            var rateText = label[(idx + 1)..].Trim();
            if (decimal.TryParse(rateText, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture, out rate))
                return true;
            return decimal.TryParse(rateText, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out rate);
        }

        /// <summary>
        /// MRP reads the row's MRP column, Custom reads BaseListPrice, and "t:&lt;id&gt;" reads the
        /// cached option with that TypeId. Every miss or parse failure gives 0.
        /// </summary>
        private decimal GetSpRateForKey(DataGridViewRow row, int productId, string key)
        {
            if (key == SpKeyMrp)
            {
                if (row.Cells[SpSelectorMrp].Value != null &&
                    decimal.TryParse(row.Cells[SpSelectorMrp].Value.ToString(),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out var mrpRate))
                    return mrpRate;
                return 0;
            }

            if (key == SpKeyCustom)
            {
                if (row.Cells["BaseListPrice"].Value != null &&
                    decimal.TryParse(row.Cells["BaseListPrice"].Value.ToString(),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out var listPrice))
                    return listPrice;
                return 0;
            }

            // "t:7" parses to type id 7 from the text after the prefix; the product must already
            // be in the cache.
            if (key.StartsWith("t:", StringComparison.Ordinal) &&
                int.TryParse(key.AsSpan(2), out var typeId) &&
                _specialPriceCache.TryGetValue(productId, out var pairs))
            {
                var option = pairs.FirstOrDefault(o => o.TypeId == typeId);
                if (option != null)
                    return option.Price;
            }

            return 0;
        }

        /// <summary>
        /// Changes the cached option's Price in place, so later dropdown builds and rate lookups
        /// for this product see the new rate. MRP, Custom, unknown keys and uncached products are
        /// ignored.
        /// </summary>
        private void UpdateSpCachePrice(int productId, string key, decimal rate)
        {
            if (key == SpKeyMrp || key == SpKeyCustom)
                return;
            if (!key.StartsWith("t:", StringComparison.Ordinal) ||
                !_specialPriceCache.TryGetValue(productId, out var pairs))
                return;
            if (!int.TryParse(key.AsSpan(2), out var typeId))
                return;
            var option = pairs.FirstOrDefault(o => o.TypeId == typeId);
            if (option != null)
                option.Price = rate;
        }

        /// <summary>
        /// Bill-only rows are always editable. Otherwise MRP needs MRP change, Custom needs
        /// custom-SP or selling-price change, and type keys need selling-price change. A null or
        /// unrecognised key is allowed if either price-change flag is set.
        /// </summary>
        private bool CanEditSpRateForSelector(DataGridViewRow row)
        {
            if (IsBillOnlyRow(row))
                return true;

            var key = GetRowSpKey(row);
            if (key == SpKeyMrp)
                return _allowMRPChange;
            if (key == SpKeyCustom)
                return _allowCustomSpecialPrice || _allowSellingPriceChange;
            if (key != null && key.StartsWith("t:", StringComparison.Ordinal))
                return _allowSellingPriceChange;
            return _allowSellingPriceChange || _allowMRPChange;
        }

        /// <summary>
        /// Copies the current key's rate into SpRate. A row with no key keeps its SpRate.
        /// </summary>
        private void ApplySpRateFromSelector(DataGridViewRow row, int productId)
        {
            var key = GetRowSpKey(row);
            if (key == null)
                return;
            row.Cells["SpRate"].Value = GetSpRateForKey(row, productId, key);
        }

        /// <summary>
        /// Makes sure BaseListPrice holds a number before the default key is applied, because the
        /// Custom key reads its rate from that cell.
        /// </summary>
        private async Task BindSpRowAsync(int productId, DataGridViewRow row)
        {
            if (row.Cells["BaseListPrice"].Value == null ||
                !decimal.TryParse(row.Cells["BaseListPrice"].Value.ToString(),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out _))
            {
                var product = await AppServices.ProductRepository.GetByIdAsync(productId);
                // A product not found by id leaves BaseListPrice at 0.
                row.Cells["BaseListPrice"].Value = product?.SellingPrice ?? 0;
            }

            // Must finish before the cache lookup below, which chooses the default key.
            await PreloadProductSpecialPriceExtrasAsync(productId);

            string defaultKey;
            // The default is the first cached option, else Custom when allowed, else MRP.
            if (_specialPriceCache.TryGetValue(productId, out var pairs) && pairs.Count > 0)
                defaultKey = pairs[0].Key;
            else
                defaultKey = _allowCustomSpecialPrice ? SpKeyCustom : SpKeyMrp;

            row.Cells["SpSelector"].Value = defaultKey;
            ApplySpRateFromSelector(row, productId);
        }

        /// <summary>
        /// Picks the key that reproduces a past selling price while keeping that price as SpRate,
        /// even if the key's current rate differs. Prices match within 0.001: SP 50 with MRP 50
        /// picks MRP when MRP is listed, and SP 45 matches an option priced 45.0005.
        /// </summary>
        private async Task SetSpRowFromHistoricalRateAsync(
            DataGridViewRow row, int productId, decimal sellingPrice, decimal mrp)
        {
            await PreloadProductSpecialPriceExtrasAsync(productId);

            string? key = null;
            if (Math.Abs(sellingPrice - mrp) < 0.001m && (_showMrpInBillingSpDropdown || _allowMRPChange))
                key = SpKeyMrp;
            else if (_specialPriceCache.TryGetValue(productId, out var pairs))
            {
                var match = pairs.FirstOrDefault(o => Math.Abs(o.Price - sellingPrice) < 0.001m);
                if (match != null)
                    key = match.Key;
            }

            // With no match, Custom is used when allowed, then the first cached option; otherwise
            // the key stays null.
            if (key == null && _allowCustomSpecialPrice)
                key = SpKeyCustom;
            if (key == null && _specialPriceCache.TryGetValue(productId, out var fallback) && fallback.Count > 0)
                key = fallback[0].Key;

            row.Cells["SpSelector"].Value = key;
            row.Cells["SpRate"].Value = sellingPrice;
            // The "Sp" cell is repainted so it shows the new selector.
            row.DataGridView?.InvalidateCell(row.Cells["Sp"]);
        }

        /// <summary>
        /// Restores a held line from one of three shapes: a stored selector with an optional rate,
        /// a legacy "name-rate" label, or neither, in which case the row's existing selector
        /// decides.
        /// </summary>
        private void RestoreSpRowFromHoldSnapshot(DataGridViewRow row, int productId, HoldBillLineSnapshot line)
        {
            if (!string.IsNullOrWhiteSpace(line.SpSelector))
            {
                // A stored key such as "t:3" usually matches no display name, so ?? keeps the
                // stored value. Display text is converted into a key.
                row.Cells["SpSelector"].Value = ResolveSpKeyFromDisplay(line.SpSelector) ?? line.SpSelector;
                // Without a stored rate, the rate is recomputed for the key just written; an
                // unresolvable key passes "" and gets 0.
                row.Cells["SpRate"].Value = line.SpRate ?? GetSpRateForKey(row, productId, GetRowSpKey(row) ?? "");
                row.DataGridView?.InvalidateCell(row.Cells["Sp"]);
                return;
            }

            if (!string.IsNullOrWhiteSpace(line.SpecialPrice) &&
                TryParseLegacySpLabel(line.SpecialPrice, out var legacyName, out var legacyRate))
            {
                // MRP needs an exact name match, while Custom matches by prefix, so labels that
                // extend the Custom name still map to Custom. Any other name may resolve to null.
                var key = legacyName.Equals(SpSelectorMrp, StringComparison.OrdinalIgnoreCase)
                    ? SpKeyMrp
                    : legacyName.StartsWith(SpSelectorCustom, StringComparison.OrdinalIgnoreCase)
                        ? SpKeyCustom
                        : ResolveSpKeyFromDisplay(legacyName);
                row.Cells["SpSelector"].Value = key;
                row.Cells["SpRate"].Value = legacyRate;
                row.DataGridView?.InvalidateCell(row.Cells["Sp"]);
                return;
            }

            // Neither shape applies, so SpRate follows whatever key the row already has, and stays
            // unchanged if there is none.
            ApplySpRateFromSelector(row, productId);
        }

        /// <summary>
        /// Returns 0 for a detached row, a missing column, an empty cell or text that does not
        /// parse with the current culture.
        /// </summary>
        private static decimal GetRowGstPercent(DataGridViewRow row, string columnName)
        {
            var grid = row.DataGridView;
            if (grid == null || !grid.Columns.Contains(columnName))
                return 0;
            if (row.Cells[columnName].Value == null)
                return 0;
            return decimal.TryParse(row.Cells[columnName].Value.ToString(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out var d) ? d : 0;
        }

        /// <summary>
        /// Reads a cell as a decimal, trying the current culture and then the invariant culture.
        /// Returns false for blank or unparseable text.
        /// </summary>
        private static bool TryReadDecimalFromGridCell(DataGridView grid, DataGridViewCell cell, out decimal value)
        {
            value = 0;
            // While this cell is being edited in a TextBox, the typed text is read, because the
            // cell value is not updated until the edit commits. Other editors fall through to the
            // committed value.
            if (grid.IsCurrentCellInEditMode && ReferenceEquals(grid.CurrentCell, cell) &&
                grid.EditingControl is TextBox tb)
            {
                if (decimal.TryParse(tb.Text, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out value))
                    return true;
                return decimal.TryParse(tb.Text, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out value);
            }

            var raw = cell.Value?.ToString();
            if (string.IsNullOrWhiteSpace(raw))
                return false;
            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out value))
                return true;
            return decimal.TryParse(raw, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Bill-only rows count only when they have a display name, and product rows only with a
        /// positive int ProductId; the new row and the search row never count.
        /// </summary>
        private static bool IsBillableGridRow(DataGridViewRow row)
        {
            if (row.IsNewRow || IsBillingSearchRow(row))
                return false;
            if (IsBillOnlyRow(row))
                return BillOnlyDisplayName(row).Length > 0;
            return row.Cells["ProductId"].Value is int pid && pid > 0;
        }

        /// <summary>
        /// Turns a row into an InvoiceItem and takes its tax amounts from ComputeLineGstAmounts for
        /// the current tab. Unparseable MRP and purchase price become 0.
        /// </summary>
        private InvoiceItem BuildInvoiceItemFromGridRow(DataGridViewRow row)
        {
            var productId = (int)(row.Cells["ProductId"].Value ?? 0);
            var mrp = decimal.TryParse(row.Cells[SpSelectorMrp].Value?.ToString(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out var m)
                ? m
                : 0;
            var sellingPrice = GetLineSellingPriceForTotals(row);

            var purchasePrice = decimal.TryParse(row.Cells["PurchasePrice"].Value?.ToString(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out var buy) ? buy : 0;

            // A missing, unparseable or non-positive quantity becomes 1.
            var qty = decimal.TryParse(row.Cells["Qty"].Value?.ToString(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out var q) && q > 0
                ? q
                : 1m;

            var cgstPct = GetRowGstPercent(row, "GstCgstPct");
            var sgstPct = GetRowGstPercent(row, "GstSgstPct");

            // Example: SP 25 × qty 3 gives a base of 75, which is passed with the CGST and SGST
            // percents.
            var lineBase = sellingPrice * qty;
            var tab = CurrentTabState;
            var line = ComputeLineGstAmounts(tab, lineBase, cgstPct, sgstPct);
            var igst = CurrentBillUsesIgst();
            // gstOn affects only the stored CGST and SGST percents; the amounts always come from
            // the computed line.
            var gstOn = _gstIncludeInCalculations && GetSelectedGstMode() != GstCalculationMode.WithoutGst;

            string hsnCode = "";
            if (row.Cells["HsnCode"] != null && row.Cells["HsnCode"].Value != null)
                hsnCode = row.Cells["HsnCode"].Value.ToString()?.Trim() ?? "";

            var invoiceItemId = 0;
            // The ProductId cell's Tag holds an existing line id, as an int or as a long from 1 to
            // int.MaxValue; anything else gives 0.
            if (row.Cells["ProductId"].Tag is int lineId)
                invoiceItemId = lineId;
            else if (row.Cells["ProductId"].Tag is long longId &&
                     longId is > 0 and <= int.MaxValue)
                invoiceItemId = (int)longId;

            // ProductName prefers the BaseProductName cell over the displayed ProductName. The
            // IGST percent is derived only when the bill uses IGST.
            var item = new InvoiceItem
            {
                InvoiceItemId = invoiceItemId,
                ProductId = productId,
                ProductName = row.Cells["BaseProductName"].Value?.ToString()
                              ?? row.Cells["ProductName"].Value?.ToString(),
                BarcodeId = row.Cells["Barcode"].Value?.ToString(),
                ProductUnit = row.Cells["Unit"].Value?.ToString(),
                HsnCode = hsnCode,
                MRP = mrp,
                SellingPrice = sellingPrice,
                Quantity = qty,
                TotalAmount = line.LineTotal,
                TaxableAmount = line.Taxable,
                CgstPercent = gstOn ? cgstPct : 0,
                SgstPercent = gstOn ? sgstPct : 0,
                CgstAmount = line.Cgst,
                SgstAmount = line.Sgst,
                IgstPercent = igst ? GstCalculationHelper.DeriveIgstPercent(sgstPct, cgstPct) : 0,
                IgstAmount = line.Igst,
                PurchasePrice = purchasePrice,
                ExtraFields = BillingCustomColumns.Serialize(BillingCustomColumns.ReadRow(row))
            };
            return item;
        }

        /// <summary>
        /// SpRate is the line selling price for totals and checks; it reads the current culture
        /// only and gives 0 when missing or unparseable.
        /// </summary>
        private static decimal GetLineSellingPriceForTotals(DataGridViewRow row)
        {
            if (row.Cells["SpRate"]?.Value != null &&
                decimal.TryParse(row.Cells["SpRate"].Value.ToString(),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out var sp))
                return sp;
            return 0m;
        }

        /// <summary>
        /// Returns false for a blank or unparseable MRP; parsing tries the current culture, then
        /// the invariant culture.
        /// </summary>
        private static bool TryGetRowMrp(DataGridViewRow row, out decimal mrp)
        {
            mrp = 0m;
            var text = row.Cells[SpSelectorMrp]?.Value?.ToString();
            if (string.IsNullOrWhiteSpace(text))
                return false;
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out mrp))
                return true;
            return decimal.TryParse(text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out mrp);
        }

        /// <summary>
        /// Only rows with a positive ProductId can fail. They fail when MRP is missing, unparseable
        /// or ≤ 0, or when SP is ≤ 0.
        /// </summary>
        private static bool IsProductLineWithInvalidMrpOrSp(DataGridViewRow row)
        {
            if (row.IsNewRow)
                return false;
            var productId = (int)(row.Cells["ProductId"].Value ?? 0);
            if (productId <= 0)
                return false;

            if (!TryGetRowMrp(row, out var mrp) || mrp <= 0)
                return true;

            var sp = GetLineSellingPriceForTotals(row);
            return sp <= 0;
        }

        /// <summary>
        /// Recolours every row, with odd indexes striped. Plain bill-only rows get normal striping,
        /// other bill-only rows get their own style except the _billOnlyBlinkRow row, and product
        /// rows with a bad MRP or SP get InvalidPriceRowBack.
        /// </summary>
        private void ApplyInvalidPriceRowHighlight(DataGridView grid)
        {
            for (int r = 0; r < grid.Rows.Count; r++)
            {
                var row = grid.Rows[r];
                if (row.IsNewRow)
                    continue;
                if (IsBillOnlyRow(row))
                {
                    if (IsPlainBillOnlyRow(row))
                    {
                        var plainBack = r % 2 == 1 ? BillingScreenTheme.GridAltRow : Color.White;
                        row.DefaultCellStyle.BackColor = plainBack;
                        row.DefaultCellStyle.SelectionBackColor = BillingScreenTheme.GridSelectionBack;
                    }
                    else if (_billOnlyBlinkRow != r)
                    {
                        ApplyBillOnlyRowStyle(row);
                    }
                    continue;
                }

                var invalid = IsProductLineWithInvalidMrpOrSp(row);
                var back = r % 2 == 1 ? BillingScreenTheme.GridAltRow : Color.White;
                row.DefaultCellStyle.BackColor = invalid ? InvalidPriceRowBack : back;
                // Selected invalid rows keep a light red selection colour instead of the usual
                // selection colour.
                row.DefaultCellStyle.SelectionBackColor = invalid
                    ? Color.FromArgb(255, 190, 190)
                    : BillingScreenTheme.GridSelectionBack;
            }
        }

        /// <summary>
        /// Checks whether any product line has MRP or selling price (SP) at zero or below zero.
        /// Highlights those rows and names what to fix.
        /// </summary>
        private bool HasLinesWithZeroOrNegativeMrpOrSp(DataGridView grid, out string message, out int problemRowIndex)
        {
            message = "";
            problemRowIndex = -1;
            var names = new List<string>();
            for (int r = 0; r < grid.Rows.Count; r++)
            {
                var row = grid.Rows[r];
                if (!IsProductLineWithInvalidMrpOrSp(row))
                    continue;
                // Only the first invalid row's index is returned.
                if (problemRowIndex < 0)
                    problemRowIndex = r;
                // The name falls back to the first line of the ProductName display, then to a
                // 1-based "row N".
                var name = row.Cells["BaseProductName"]?.Value?.ToString();
                if (string.IsNullOrWhiteSpace(name))
                {
                    var display = row.Cells["ProductName"]?.Value?.ToString() ?? "";
                    var idx = display.IndexOf('\n');
                    name = idx > 0 ? display[..idx] : display;
                }
                if (string.IsNullOrWhiteSpace(name))
                    name = $"row {r + 1}";
                names.Add(name.Trim());
            }

            // Runs even when nothing is invalid, so earlier red highlights are cleared.
            ApplyInvalidPriceRowHighlight(grid);
            if (names.Count == 0)
                return false;

            // At most five names are listed: eight invalid rows give five names followed by " and
            // 3 more".
            var list = names.Count <= 5
                ? string.Join(", ", names)
                : string.Concat(string.Join(", ", names.Take(5)), $" and {names.Count - 5} more");
            message =
                "One or more products have MRP or selling price (SP) as zero or less than zero.\n\n" +
                "Update the MRP / SP for: " + list +
                "\n\nThen save the bill. Invalid rows are highlighted in light red.";
            return true;
        }

        /// <summary>
        /// Stops at the first problem row. Bill-only rows need a name, a selector and a positive
        /// SP. Product rows need a selector and any parseable SP, so zero or negative rates pass
        /// here and are caught by HasLinesWithZeroOrNegativeMrpOrSp.
        /// </summary>
        private static bool HasLineWithMissingRate(DataGridView grid, out string message, out int problemRowIndex)
        {
            message = "";
            problemRowIndex = -1;
            for (int r = 0; r < grid.Rows.Count; r++)
            {
                var row = grid.Rows[r];
                if (row.IsNewRow)
                    continue;
                if (IsBillOnlyRow(row))
                {
                    var boName = BillOnlyDisplayName(row);
                    if (boName.Length == 0)
                    {
                        problemRowIndex = r;
                        // Plain and custom bill-only rows get different wording for the missing
                        // name.
                        message = IsPlainBillOnlyRow(row)
                            ? "Enter a product name."
                            : "Enter a product name on the custom product row (highlighted in amber).";
                        return true;
                    }

                    var spSel = row.Cells["SpSelector"]?.Value?.ToString();
                    // SpRate is read through TryReadDecimalFromGridCell, so a value still being
                    // typed counts.
                    if (string.IsNullOrWhiteSpace(spSel) ||
                        !TryReadDecimalFromGridCell(grid, row.Cells["SpRate"], out var boSp) ||
                        boSp <= 0)
                    {
                        problemRowIndex = r;
                        message = $"Enter the selling price (SP) for \"{boName}\".";
                        return true;
                    }

                    continue;
                }

                // Rows without a positive ProductId are skipped.
                if ((int)(row.Cells["ProductId"].Value ?? 0) <= 0)
                    continue;
                var selector = row.Cells["SpSelector"]?.Value?.ToString();
                if (string.IsNullOrWhiteSpace(selector))
                {
                    problemRowIndex = r;
                    message = $"Select a price type in the SP column for each product (see row {r + 1}).";
                    return true;
                }

                // Any parseable value passes here.
                if (!TryReadDecimalFromGridCell(grid, row.Cells["SpRate"], out _))
                {
                    problemRowIndex = r;
                    message = $"Enter a valid rate in the SP column for each product (see row {r + 1}).";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Awaits EnsureSpecialPriceTypesAsync once, then persists each row in turn and skips the
        /// new row.
        /// </summary>
        private async Task PersistProductMasterPricesFromGridAsync(DataGridView grid)
        {
            await EnsureSpecialPriceTypesAsync();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow)
                    continue;
                await PersistProductMasterPricesFromGridRowAsync(row);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Cannoli.v5_0.Commands;
using Cannoli.v5_0.Interfaces;
using JalneLia.DAL.Interfaces;
using JalneLia.DAL.Services;
using JalneLia.Models;
using NLog;
using Updater.WPF.Core;
using Updater.WPF.Services;
using Forms = System.Windows.Forms;

namespace Updater.WPF.Views.UrlAuditWindow
{
    /// <summary>
    ///     The ViewModel responsible for all logic behind the UI of the UrlAuditWindow.xaml
    /// </summary>
    public class UrlAuditWindowViewModel : ViewModelBase
    {
        #region Properties

        /// <summary>
        ///     The complete list of URLs/domains collected from the catalog.
        /// </summary>
        public List<CatalogUrl> AllUrls
        {
            get { return Get<List<CatalogUrl>>(); }
            set
            {
                // The filter is re-run on every assignment, even the same list, so the shown rows
                // always follow the new data.
                Set(value);
                ApplyFilter();
            }
        }

        /// <summary>
        ///     The subset of <see cref="AllUrls" /> matching <see cref="SearchFilter" />.
        /// </summary>
        public List<CatalogUrl> FilteredUrls
        {
            get { return Get<List<CatalogUrl>>(); }
            set { Set(value); }
        }

        /// <summary>
        ///     Search text applied to each URL's product name, version, type, URL and domain.
        /// </summary>
        public string SearchFilter
        {
            get { return Get<string>(); }
            set
            {
                // The filter only re-runs when the text actually changed, so an identical value
                // does not rebuild the lists.
                if (Set(value))
                {
                    ApplyFilter();
                }
            }
        }

        /// <summary>
        ///     Summary text describing the number of URLs and domains shown.
        /// </summary>
        public string Summary
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        /// <summary>
        ///     Optional label identifying which release ring these URLs were collected from.
        /// </summary>
        public string RingLabel
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        /// <summary>
        ///     Determines whether the window shows the full URL list.
        ///     When <c>false</c>, <see cref="ShowDomainsOnly" /> is forced to <c>true</c> and the toggle is locked.
        /// </summary>
        public bool AllowFullUrlView
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        /// <summary>
        ///     When <c>true</c>, show only unique domains. When <c>false</c>, show the full URL list.
        ///     Forced to <c>true</c> while <see cref="AllowFullUrlView" /> is <c>false</c>.
        /// </summary>
        public bool ShowDomainsOnly
        {
            get { return Get<bool>(); }
            set
            {
                // While the full view is not allowed, any false value is stored as true, so the
                // toggle cannot leave domain-only mode.
                if (Set(value || !AllowFullUrlView))
                {
                    ApplyFilter();
                }
            }
        }

        /// <summary>
        ///     The unique domains from <see cref="FilteredUrls" />, sorted alphabetically.
        /// </summary>
        public List<string> FilteredDomains
        {
            get { return Get<List<string>>(); }
            set { Set(value); }
        }

        public RelayCommand CopyToClipboardCommand { get; set; }
        public RelayCommand ExportCsvCommand { get; set; }
        public RelayCommand CloseCommand { get; set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// The commands are created before the first AllUrls assignment, and that assignment runs
        /// ApplyFilter so the lists and summary start out empty but not null.
        /// </summary>
        public UrlAuditWindowViewModel()
        {
            CopyToClipboardCommand = new RelayCommand(OnCopyToClipboard);
            ExportCsvCommand = new RelayCommand(OnExportCsv);
            CloseCommand = new RelayCommand(OnClose);
            AllUrls = new List<CatalogUrl>();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        ///     Builds the URL list by extracting every URL embedded in the looked-up update catalog and
        ///     then adding the well-known infrastructure URLs.
        /// </summary>
        /// <param name="i_Updater">The updater whose catalog has been looked up.</param>
        /// <param name="i_RingLabel">Optional label identifying the release ring the catalog came from.</param>
        /// <param name="i_AllowFullUrlView">When <c>false</c>, forces the domain-only view and locks the toggle.</param>
        public void LoadUrls(IUpdater i_Updater, string i_RingLabel = null, bool i_AllowFullUrlView = false)
        {
            RingLabel = i_RingLabel;
            // AllowFullUrlView must be set before ShowDomainsOnly, because the ShowDomainsOnly
            // setter reads it to decide whether to force true.
            AllowFullUrlView = i_AllowFullUrlView;

            if (!i_AllowFullUrlView)
            {
                // Domain-only mode is locked.
                ShowDomainsOnly = true;
            }

            // The catalog URLs come first, and infrastructure entries are appended after them, so
            // they appear at the end of the unfiltered list.
            List<CatalogUrl> urls = UrlExtractionService.ExtractUrls(i_Updater, AccessKeyLocker.AccessKey);

            // Infrastructure URLs the updater talks to, added next to the catalog URLs.
            string server = ConfigurationManager.AppSettings["Server"];
            // An empty or missing Server setting adds nothing, rather than adding a blank row.
            if (!string.IsNullOrEmpty(server))
            {
                AddInfrastructureUrl(urls, server);
            }

            AddInfrastructureUrl(urls, "https://docs.example/documentationcenter/");
            AddInfrastructureUrl(urls, "https://shop.example/");
            AddInfrastructureUrl(urls, "https://www.product-site.example/");
            AddInfrastructureUrl(urls, "http://marketing.support.example/supportrouting/");
            AddInfrastructureUrl(urls, "https://signalr-hub.example");

            // Assigning AllUrls last runs the filter once over the complete list, including the
            // infrastructure entries.
            AllUrls = urls;
        }

        /// <summary>
        ///     Adds an infrastructure URL (a well-known endpoint the updater talks to) to the list.
        /// </summary>
        /// <param name="i_Urls">The full URL list being built.</param>
        /// <param name="i_Url">The infrastructure URL to add.</param>
        private static void AddInfrastructureUrl(List<CatalogUrl> i_Urls, string i_Url)
        {
            // Null or empty input adds no row.
            if (string.IsNullOrEmpty(i_Url))
            {
                return;
            }

            string url = UrlExtractionService.StripQuery(i_Url);

            string domain;
            Uri parsed;
            if (Uri.TryCreate(url, UriKind.Absolute, out parsed))
            {
                domain = parsed.Host;
            }
            else
            {
                domain = url;
            }

            i_Urls.Add(new CatalogUrl
            {
                ProductName = "Infrastructure",
                Version = string.Empty,
                UrlType = "Infrastructure",
                Url = url,
                Domain = domain
            });
        }

        /// <summary>
        ///     Re-applies <see cref="SearchFilter" /> to <see cref="AllUrls" />, updating
        ///     <see cref="FilteredUrls" />, <see cref="FilteredDomains" />, and <see cref="Summary" />.
        /// </summary>
        private void ApplyFilter()
        {
            // A null list is treated as empty, so the code below never dereferences null.
            List<CatalogUrl> all = AllUrls ?? new List<CatalogUrl>();

            string filter = SearchFilter;
            if (string.IsNullOrEmpty(filter))
            {
                FilteredUrls = all;
            }
            else
            {
                // This is a case-insensitive substring match on any of the five fields, and null
                // fields never match. For example, the filter "SHOP" matches the domain
                // "shop.example".
                FilteredUrls = all.Where(i_X =>
                    (i_X.ProductName != null && i_X.ProductName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (i_X.Url != null && i_X.Url.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (i_X.Domain != null && i_X.Domain.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (i_X.UrlType != null && i_X.UrlType.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (i_X.Version != null && i_X.Version.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            }

            // Domains are de-duplicated ignoring case, so "Shop.example" and "shop.example" count
            // once. Empty domains are dropped.
            FilteredDomains = (FilteredUrls ?? new List<CatalogUrl>())
                .Select(i_X => i_X.Domain)
                .Where(i_X => !string.IsNullOrEmpty(i_X))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(i_X => i_X)
                .ToList();

            // The ring label is appended only when it is present. Otherwise the summary has no
            // suffix.
            string ringSuffix = string.IsNullOrEmpty(RingLabel) ? string.Empty : " — " + RingLabel;
            Summary = (ShowDomainsOnly
                ? string.Format(Properties.Resources.UrlAuditWindow_Summary_DomainsOnly, FilteredDomains.Count)
                : string.Format(Properties.Resources.UrlAuditWindow_Summary_Full, FilteredUrls?.Count ?? 0, FilteredDomains.Count))
                + ringSuffix;
        }

        /// <summary>
        ///     Copies the visible list (URL rows or domain rows, respecting <see cref="ShowDomainsOnly" />) to the clipboard.
        /// </summary>
        private void OnCopyToClipboard()
        {
            // The output is tab-separated, with one header line followed by one line per row.
            StringBuilder sb = new StringBuilder();

            if (ShowDomainsOnly)
            {
                List<string> domains = FilteredDomains ?? new List<string>();
                // When nothing is visible, the clipboard is left untouched.
                if (!domains.Any())
                {
                    return;
                }

                sb.AppendLine(Properties.Resources.UrlAuditWindow_Header_Domain);
                foreach (string domain in domains)
                {
                    sb.AppendLine(domain);
                }
            }
            else
            {
                List<CatalogUrl> filtered = FilteredUrls ?? new List<CatalogUrl>();
                if (!filtered.Any())
                {
                    return;
                }

                sb.AppendLine(string.Join("\t", Properties.Resources.UrlAuditWindow_Header_Product, Properties.Resources.UrlAuditWindow_Header_Version, Properties.Resources.UrlAuditWindow_Header_Type, Properties.Resources.UrlAuditWindow_Header_Url, Properties.Resources.UrlAuditWindow_Header_Domain));
                foreach (CatalogUrl url in filtered)
                {
                    sb.AppendLine(url.ProductName + "\t" + url.Version + "\t" + url.UrlType + "\t" + url.Url + "\t" + url.Domain);
                }
            }

            Clipboard.SetText(sb.ToString());
        }

        /// <summary>
        ///     Exports the visible list (URL rows or domain rows, respecting <see cref="ShowDomainsOnly" />) to a CSV file.
        /// </summary>
        private void OnExportCsv()
        {
            Forms.SaveFileDialog dialog = new Forms.SaveFileDialog
            {
                FileName = ShowDomainsOnly ? "DomainAudit.csv" : "UrlAudit.csv",
                Filter = Properties.Resources.UrlAuditWindow_CsvFileFilter
            };

            // Only Cancel aborts here. Any other dialog result continues to write the file.
            if (dialog.ShowDialog() == Forms.DialogResult.Cancel)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();

            if (ShowDomainsOnly)
            {
                List<string> domains = FilteredDomains ?? new List<string>();
                // If the dialog was accepted but there are no rows, no file is written.
                if (!domains.Any())
                {
                    return;
                }

                // Every field is wrapped in quotes, with embedded quotes doubled, so commas and
                // quotes inside URLs keep each row's columns intact.
                sb.AppendLine("\"" + Escape(Properties.Resources.UrlAuditWindow_Header_Domain) + "\"");
                foreach (string domain in domains)
                {
                    sb.AppendLine("\"" + Escape(domain) + "\"");
                }
            }
            else
            {
                List<CatalogUrl> filtered = FilteredUrls ?? new List<CatalogUrl>();
                if (!filtered.Any())
                {
                    return;
                }

                sb.AppendLine(string.Join(",", "\"" + Escape(Properties.Resources.UrlAuditWindow_Header_Product) + "\"", "\"" + Escape(Properties.Resources.UrlAuditWindow_Header_Version) + "\"", "\"" + Escape(Properties.Resources.UrlAuditWindow_Header_Type) + "\"", "\"" + Escape(Properties.Resources.UrlAuditWindow_Header_Url) + "\"", "\"" + Escape(Properties.Resources.UrlAuditWindow_Header_Domain) + "\""));
                foreach (CatalogUrl url in filtered)
                {
                    sb.AppendLine("\"" + Escape(url.ProductName) + "\",\"" + Escape(url.Version) + "\",\"" + Escape(url.UrlType) + "\",\"" + Escape(url.Url) + "\",\"" + Escape(url.Domain) + "\"");
                }
            }

            File.WriteAllText(dialog.FileName, sb.ToString());
        }

        /// <summary>
        /// A null value becomes an empty field. Embedded quotes are doubled: a"b becomes a""b.
        /// </summary>
        private static string Escape(string i_Value)
        {
            if (i_Value == null)
            {
                return string.Empty;
            }

            return i_Value.Replace("\"", "\"\"");
        }

        private void OnClose()
        {
            WindowService.CloseWindowWithResult(typeof (UrlAuditWindow), true);
        }

        public override void Load()
        {
        }

        public override void UnLoad()
        {
        }

        #endregion Methods
    }
}

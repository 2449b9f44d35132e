/*
 * Maintains the list of probe view models shown in a probe-monitoring window and plots their
 * incoming datapoints on one chart with shared X and Y axes. The constructor stores the instance,
 * wires every command, subscribes to the model's ItemAdded and ItemRemoved events, then restores
 * probes from application settings. A new probe starts as a model item passed to `_data.Add`. It
 * reaches `ProbeItems` only through the ItemAdded handler, which wraps it, gives it a unique name
 * and hooks its events. Each datapoint is stamped with the shared stopwatch, drawn on the UI
 * thread and appended to a CSV log, and a summary header is put in front of the log once logging
 * finishes.
 */
using SolsaRel.Win;
using ETS.Base.Extensions;
using ETS.Base.Utils;
using ETS.Base.VM;
using ETS.Extensions;
using ETS.Translate;
using Infragistics.Controls.Charts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace SolsaRel.VM
{
	internal class ProbeAppVM : BaseVM
	{
		/// <summary>
		/// Model holding the window-level values (sample rate, frequency, spans, log settings) and
		/// the probe item list; `_init` replaces this initial instance before subscribing to its
		/// events.
		/// </summary>
		private Model.ProbeApp _data = new Model.ProbeApp();

		/// <summary>
		/// Last constructed instance, returned by `Instance`; each construction overwrites it.
		/// </summary>
		private static ProbeAppVM _instance;

		private ObservableCollection<LanguageInfoVM> _languages;

		private LanguageInfoVM _selectedLanguage;

		private bool _isSelected;

		private bool _isLogging;

		private bool _isLoggingAutoStop;

		private double _percentComplete;

		private ProbeItemVM _selectedItem;

		/// <summary>
		/// Chart that receives every probe's series; `RecalcGraph`, `AddLines` and
		/// `Vm_RemoveLinesEvent` use it without a null check, so it must be assigned first.
		/// </summary>
		internal XamDataChart _chart;

		/// <summary>
		/// Shared time base for all probes: every plotted X value is its elapsed seconds, so probes
		/// started at different moments share one time axis.
		/// </summary>
		private Stopwatch _commonStopWatch = new Stopwatch();

		private Random _rnd = new Random();

		/// <summary>
		/// Headroom factor for the Y axis: a peak of 10 gives an axis maximum of 10.5.
		/// </summary>
		private double _yscale = 1.05;

		/// <summary>
		/// Starts true so setters run during construction skip `SaveConfiguration`;
		/// `LoadConfiguration` clears it.
		/// </summary>
		private bool IsLoading = true;

		public ObservableCollection<ProbeItemVM> ProbeItems { get; set; } = new ObservableCollection<ProbeItemVM>();

		private SeriesCollection _lines = new SeriesCollection();

		public Stopwatch CommonStopwatch => _commonStopWatch;

		public ProbeAppVM()
		{
			// Set before `_init`, so `Instance` is already non-null while the configuration loads.
			_instance = this;
			_init();
		}

		public static ProbeAppVM Instance => _instance;

		private void _init()
		{
			TranslationProvider = new CsvTranslationProvider(AppDomain.CurrentDomain.BaseDirectory);
			DataContext = (_data = new Model.ProbeApp());
			RecalcCommand = new RelayCommand<object>(delegate
			{
				RecalcGraph();
			});
			BrowseLogFolderCommand = new RelayCommand<object>(delegate
			{
				BrowseLogFolder();
			});
			StartProbeCommand = new RelayCommand<object>(delegate(object o)
			{
				StartProbeItem(o);
			});
			ShowLogSettingsCommand = new RelayCommand<object>(delegate
			{
				ShowLogSettings();
			});
			StartLogCommand = new RelayCommand<object>(delegate(object o)
			{
				StartLogItem(o);
			});
			StartTcpCommand = new RelayCommand<object>(delegate(object o)
			{
				StartTcpItem(o);
			});
			StopProbeCommand = new RelayCommand<object>(delegate(object o)
			{
				StopProbeItem(o);
			});
			ZeroProbeCommand = new RelayCommand<object>(delegate(object o)
			{
				ZeroProbeItem(o);
			});
			HelpCommand = new RelayCommand<object>(delegate(object o)
			{
				ShowHelp(o);
			});
			InfoCommand = new RelayCommand<object>(delegate(object o)
			{
				ShowInfo(o);
			});
			StopTcpCommand = new RelayCommand<object>(delegate(object o)
			{
				StopTcpItem(o);
			});
			AddProbeCommand = new RelayCommand<object>(delegate(object o)
			{
				AddProbeItem(o);
			});
			RemoveProbeCommand = new RelayCommand<object>(delegate(object o)
			{
				RemoveProbeItem(o);
			});
			EditProbeCommand = new RelayCommand<object>(delegate(object o)
			{
				EditProbeItem(o);
			});
			SaveCommand = new RelayCommand<object>(delegate
			{
				SaveConfiguration();
			});
			OpenCommand = new RelayCommand<object>(delegate(object o)
			{
				Open(o);
			});
			// `AddProbeItem(object)` never touches `ProbeItems` itself; a created probe appears in
			// the list only when `_data` raises ItemAdded for it.
			_data.ItemAdded += _data_ItemAdded;
			_data.ItemRemoved += _data_ItemRemoved;
			LoadConfiguration();
			if (ProbeItems.Count > 0)
			{
				SelectedItem = ProbeItems[0];
			}
			// Copies the window-level frequency string into every restored probe so all of them
			// start with the same value.
			ProbeItems.ForEach(delegate(ProbeItemVM pi)
			{
				pi.Frequency = _data.Frequency;
			});
		}

		private void BrowseLogFolder()
		{
			using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
			{
				// Preselects the current folder; a cancelled dialog leaves `LogPath` unchanged.
				folderBrowserDialog.SelectedPath = _data.LogPath;
				if (System.Windows.Forms.DialogResult.OK == folderBrowserDialog.ShowDialog())
				{
					LogPath = folderBrowserDialog.SelectedPath;
				}
			}
		}

		private void ShowInfo(object o)
		{
			new AboutWindow().ShowDialog();
		}

		private void ShowHelp(object o)
		{
			Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProbeviewV_Help.pdf"));
		}

		public ObservableCollection<LanguageInfoVM> Languages
		{
			get
			{
				if (_languages.IsNull())
				{
					// Built lazily on first read from the cultures `TranslationManager` offers,
					// then cached.
					_languages = TranslationManager.Instance.Languages.ToObservableCollectionConvert((CultureInfo ci) => new LanguageInfoVM(ci));
				}
				return _languages;
			}
			set
			{
				_languages = value;
				base.OnPropertyChanged("Languages");
			}
		}

		public LanguageInfoVM SelectedLanguage
		{
			get
			{
				return _selectedLanguage;
			}
			set
			{
				// Switching the language saves it to settings only when it differs from the stored
				// code, and never while loading, which would save the probes before they are read.
				// A null value throws at .CI.
				if (_selectedLanguage != value)
				{
					_selectedLanguage = value;
					TranslationManager.Instance.CurrentLanguage = _selectedLanguage.CI;
					base.OnPropertyChanged("SelectedLanguage");
					if (TranslationManager.Instance.CurrentLanguage.IsNotNull() && Properties.Settings.Default.Language != TranslationManager.Instance.CurrentLanguage.TwoLetterISOLanguageName)
					{
						Properties.Settings.Default.Language = TranslationManager.Instance.CurrentLanguage.TwoLetterISOLanguageName;
						if (!IsLoading)
						{
							SaveConfiguration();
						}
					}
				}
			}
		}

		public ITranslationProvider TranslationProvider
		{
			get
			{
				return TranslationManager.Instance.TranslationProvider;
			}
			set
			{
				TranslationManager.Instance.TranslationProvider = value;
			}
		}

		internal void Shutdown()
		{
			StopProbeItem(null);
		}

		private void RecalcGraph()
		{
			// Scans every datapoint of every probe for the largest `max`; with no points the axis
			// maximum becomes 0. Example: a largest max of 20 gives 21. The minimum is left as it
			// is, and the zoom window is reset to the full chart.
			double max = 0.0;
			foreach (ProbeItemVM probeItem in ProbeItems)
			{
				foreach (Model.Datapoint datapoint in probeItem.Datapoints)
				{
					max = Math.Max(max, datapoint.max);
				}
			}
			_sharedYAxis.MaximumValue = max * _yscale;
			_chart.WindowRect = new Rect(0.0, 0.0, 1.0, 1.0);
		}

		public int SampleRate
		{
			get
			{
				return _data.SampleRate;
			}
			set
			{
				_data.SampleRate = value;
				base.OnPropertyChanged("SampleRate");
				// The new rate is pushed to every probe, then the configuration is saved unless
				// still loading.
				ProbeItems.ForEach(delegate(ProbeItemVM pi)
				{
					pi.SampleRate = value;
				});
				if (!IsLoading)
				{
					SaveConfiguration();
				}
			}
		}

		public string Frequency
		{
			get
			{
				return _data.Frequency;
			}
			set
			{
				double result = 0.0;
				// A string that `ConvertUtils.FreqToDouble` rejects is ignored with no change
				// notification, and the parsed number itself is not kept.
				if (ConvertUtils.FreqToDouble(value, out result))
				{
					_data.Frequency = value;
					base.OnPropertyChanged("Frequency");
					ProbeItems.ForEach(delegate(ProbeItemVM pi)
					{
						pi.Frequency = value;
					});
					if (!IsLoading)
					{
						SaveConfiguration();
					}
				}
			}
		}

		public int Span
		{
			get
			{
				return _data.Span;
			}
			set
			{
				_data.Span = value;
				base.OnPropertyChanged("Span");
				if (!IsLoading)
				{
					SaveConfiguration();
				}
			}
		}

		public string YSpan
		{
			get
			{
				return _data.YSpan;
			}
			set
			{
				_data.YSpan = value;
				base.OnPropertyChanged("YSpan");
				if (!IsLoading)
				{
					SaveConfiguration();
				}
			}
		}

		public List<string> YSpans
		{
			get
			{
				// Always lists "auto" first, plus the current `YSpan` when different: "5" gives
				// ["auto","5"], "auto" gives ["auto"].
				List<string> list = new List<string>();
				list.Add("auto");
				if (!list.Contains(YSpan))
				{
					list.Add(YSpan);
				}
				return list;
			}
		}

		public string LogPath
		{
			get
			{
				return _data.LogPath;
			}
			set
			{
				// Unlike the other settings this setter does not save; `ShowLogSettings` saves
				// after the dialog is confirmed.
				_data.LogPath = value;
				base.OnPropertyChanged("LogPath");
			}
		}

		public int LogMaxSamples
		{
			get
			{
				return _data.LogMaxSamples;
			}
			set
			{
				// Raises no change notification.
				_data.LogMaxSamples = value;
			}
		}

		private void StopProbeItem(object o)
		{
			ProbeItems.ForEach(delegate(ProbeItemVM pim)
			{
				// The argument is ignored; monitoring stops on every probe.
				pim.StopMonitoring(null);
			});
		}

		private void ZeroProbeItem(object o)
		{
			// With no selection nothing happens; otherwise the selected probe's `Zero` flag is
			// set.
			if (SelectedItem.IsNotNull())
			{
				SelectedItem.Zero = true;
			}
		}

		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				_isSelected = value;
				base.OnPropertyChanged("IsSelected");
			}
		}

		private void StopTcpItem(object o)
		{
			ProbeItems.ForEach(delegate(ProbeItemVM pim)
			{
				pim.StopTcp(null);
			});
		}

		private void ShowLogSettings()
		{
			// The dialog uses this view model as its data context.
			bool? dialogResult = new LogWindow
			{
				DataContext = this
			}.ShowDialog();
			if (dialogResult == true && !IsLoading)
			{
				SaveConfiguration();
			}
		}

		private void StartLogItem(object o)
		{
			// Acts as a toggle. A probe that is already logging only has logging switched off and
			// keeps monitoring. A null or non-probe argument enables logging on all probes.
			ProbeItemVM probeItem = o as ProbeItemVM;
			if (probeItem.IsNotNull() && probeItem.IsLogging)
			{
				StopLogItem(probeItem);
				return;
			}
			if (probeItem.IsNull())
			{
				ProbeItems.ForEach(delegate(ProbeItemVM pim)
				{
					pim.EnableLogging(LogPath, LogMaxSamples, LoggingAutoStop);
				});
			}
			else
			{
				probeItem.EnableLogging(LogPath, LogMaxSamples, LoggingAutoStop);
			}
			// A running probe keeps its current session; otherwise monitoring starts, for every
			// probe when no single probe was given.
			if (probeItem.IsNull() || !probeItem.IsRunning)
			{
				StartProbeItem(o);
			}
		}

		private void StopLogItem(ProbeItemVM probeItem)
		{
			// Clears only the probe's logging flag; monitoring is untouched.
			probeItem.IsLogging = false;
		}

		public bool IsLogging
		{
			get
			{
				return _isLogging;
			}
			set
			{
				_isLogging = value;
				base.OnPropertyChanged("IsLogging");
			}
		}

		public bool IsAnyRunning
		{
			get
			{
				// True when at least one probe runs; an empty list gives false.
				foreach (ProbeItemVM probeItem in ProbeItems)
				{
					if (probeItem.IsRunning)
					{
						return true;
					}
				}
				return false;
			}
		}

		private void StartProbeItem(object o)
		{
			// The shared clock goes back to zero only when no probe is running, so running probes
			// keep their time base.
			if (!IsAnyRunning)
			{
				_commonStopWatch.Stop();
			}
			if (!_commonStopWatch.IsRunning)
			{
				_commonStopWatch.Reset();
				_commonStopWatch.Start();
			}
			// `as` turns a non-probe argument into null, which starts monitoring on every probe.
			ProbeItemVM probeItemVM = o as ProbeItemVM;
			probeItemVM?.StartMonitoring(SampleRate);
			if (probeItemVM.IsNull())
			{
				ProbeItems.ForEach(delegate(ProbeItemVM pim)
				{
					pim.StartMonitoring(SampleRate);
				});
			}
		}

		private void StartTcpItem(object o)
		{
			// Same clock handling as `StartProbeItem`: the shared stopwatch is reset only when no
			// probe is running.
			if (!IsAnyRunning)
			{
				_commonStopWatch.Stop();
			}
			if (!_commonStopWatch.IsRunning)
			{
				_commonStopWatch.Reset();
				_commonStopWatch.Start();
			}
			ProbeItemVM probeItemVM = o as ProbeItemVM;
			probeItemVM?.StartTcp();
			if (probeItemVM.IsNull())
			{
				ProbeItems.ForEach(delegate(ProbeItemVM pim)
				{
					pim.StartTcp();
				});
			}
		}

		public override void SaveConfiguration()
		{
			// Only the probe models are serialized as XML into the ProbeItems setting. `Save`
			// writes every application setting, including the language stored by
			// `SelectedLanguage`.
			string value = XmlUtils.Serialize(ProbeItems.Select((ProbeItemVM x) => x.DataContext as Model.ProbeItem).ToList());
			Properties.Settings.Default.ProbeItems = value;
			Properties.Settings.Default.Save();
		}

		internal LanguageInfoVM FindLanguage(CultureInfo ci)
		{
			// `==` on `CultureInfo` compares references, so only the same culture instance
			// matches; otherwise null is returned.
			return Languages.FirstOrDefault((LanguageInfoVM o) => o.CI == ci);
		}

		private void LoadConfiguration()
		{
			try
			{
				IsLoading = true;
				// When no language matches, null is passed; since the field is still null, the
				// setter does nothing.
				SelectedLanguage = FindLanguage(TranslationManager.Instance.FindCultureInfo(Properties.Settings.Default.Language));
				string probeItems = Properties.Settings.Default.ProbeItems;
				if (probeItems.IsValid())
				{
					// Three passes: every item is realized, then all are wrapped and named, and
					// only then are SCPI sessions auto-started. A null result from deserializing
					// skips all three passes.
					List<Model.ProbeItem> list = XmlUtils.Deserialize<List<Model.ProbeItem>>(probeItems);
					list?.ForEach(delegate(Model.ProbeItem o)
					{
						o.Realize();
					});
					list?.ForEach(delegate(Model.ProbeItem o)
					{
						AddProbeItem(o);
					});
					list?.ForEach(delegate(Model.ProbeItem o)
					{
						if (o.AutoStartScpi)
						{
							o.StartScpi();
						}
					});
				}
			}
			catch (Exception ex)
			{
				// Any exception ends the remaining steps silently; probes added before it stay in
				// the list.
				ex.Message.ToString();
			}
			// Reached even after an exception, so later setter changes save normally.
			IsLoading = false;
		}

		private void _data_ItemRemoved(object sender, object e)
		{
			// A sender argument that is not a `ProbeItemVM` becomes null, and removing null
			// changes nothing.
			ProbeItems.Remove(e as ProbeItemVM);
		}

		private void Open(object o)
		{
			EditProbeItem(o);
		}

		private void EditProbeItem(object o)
		{
			ProbeItemVM p = o as ProbeItemVM;
			// Only a stopped probe can be edited; the configuration is saved after the dialog
			// closes, whatever its result.
			if (!p.IsNull() && !p.IsRunning)
			{
				new ProbeConfigureWindow(o).ShowDialog();
				SaveConfiguration();
			}
		}

		private void _data_ItemAdded(object sender, object e)
		{
			if (e is Model.ProbeItem)
			{
				AddProbeItem(e as Model.ProbeItem);
			}
		}

		private void AddProbeItem(Model.ProbeItem pi)
		{
			// A model item is wrapped only if `Exists()` holds, but the configuration is saved in
			// either case.
			if (pi.Exists())
			{
				ProbeItemVM vm = new ProbeItemVM(pi);
				Add(vm);
			}
			SaveConfiguration();
		}

		private static List<Color> GetSystemColors()
		{
			Type t = typeof(Color);
			// Reflects over the public static `Color` properties of `Colors`, giving the palette
			// the probe colors are drawn from.
			IEnumerable<Color> collection = from info in typeof(Colors).GetProperties()
			where info.PropertyType == t
			select (Color)info.GetValue(null, null);
			List<Color> list = new List<Color>();
			list.AddRange(collection);
			return list;
		}

		private void AddProbeItem(object o)
		{
			List<Color> systemColors = GetSystemColors();
			Model.ProbeItem probeItem = new Model.ProbeItem();
			// Colors are drawn from a window that moves up by three for each existing probe.
			// `Random.Next` excludes its upper bound, so the last palette color is never chosen.
			// Example: with 2 probes and 100 colors, indices 6 to 98. `Next` needs the lower bound
			// to be at most the upper bound.
			int lowerBound = ProbeItems.Count * 3;
			int upperBound = systemColors.Count - 1;
			probeItem.XColor = systemColors[_rnd.Next(lowerBound, upperBound)];
			probeItem.YColor = systemColors[_rnd.Next(lowerBound, upperBound)];
			probeItem.ZColor = systemColors[_rnd.Next(lowerBound, upperBound)];
			probeItem.IColor = systemColors[_rnd.Next(lowerBound, upperBound)];
			_data.Add(probeItem);
		}

		private void Add(ProbeItemVM vm)
		{
			// Added before `EnsureUniqueName`, which compares against the whole list and skips the
			// probe itself through `IsSame`.
			ProbeItems.Add(vm);
			EnsureUniqueName(vm);
			ConnectEvents(vm);
		}

		private void ConnectEvents(ProbeItemVM vm)
		{
			vm.UpdateLinesEvent += Vm_UpdateLinesEvent;
			vm.NewPointEvent += Vm_NewPointEvent;
			vm.RemoveLinesEvent += Vm_RemoveLinesEvent;
			vm.ConfigurationChangedEvent += Vm_ConfigurationChangedEvent;
			vm.LoggingFinishedEvent += Vm_LoggingFinishedEvent;
		}

		private void Vm_LoggingFinishedEvent(ProbeItemVM sender)
		{
			// The header goes in once logging ends, when the sample count and stop time are known.
			PrependLogHeader(sender, sender.LogFileName, sender.LogPath);
			// Auto-stop halts every probe, not only the sender. It then clears the progress,
			// reports the file path and selects the file in Explorer.
			if (sender.IsAutoStop)
			{
				StopProbeItem(null);
				PercentComplete = 0.0;
				MessageBox.Show($"Logging completed.\n\n{sender.LogFilePath}", "ProbeView");
				ShowInExplorer(sender.LogFilePath);
			}
		}

		public bool LoggingAutoStop
		{
			get
			{
				return _isLoggingAutoStop;
			}
			set
			{
				_isLoggingAutoStop = value;
				// Notifies `ShowProgressBar`, whose visibility follows this flag.
				base.OnPropertyChanged("ShowProgressBar");
			}
		}

		private void ShowInExplorer(string filepath)
		{
			if (File.Exists(filepath))
			{
				// The `/select,` switch opens Explorer with the file highlighted.
				string arguments = $"/select, \"{filepath}\"";
				Process.Start("explorer.exe", arguments);
			}
		}

		public double PercentComplete
		{
			get
			{
				return _percentComplete;
			}
			set
			{
				_percentComplete = value;
				base.OnPropertyChanged("PercentComplete");
			}
		}

		public Visibility ShowProgressBar
		{
			get
			{
				if (!LoggingAutoStop)
				{
					return Visibility.Collapsed;
				}
				return Visibility.Visible;
			}
		}

		private void Remove(ProbeItemVM vm)
		{
			// The probe cleans up first, then leaves the list, then its model item is removed from
			// `_data`.
			vm.DoRemove();
			ProbeItems.Remove(vm);
			_data.Remove(vm.DataContext);
		}

		private void RemoveProbeItem(object o)
		{
			if (o is ProbeItemVM)
			{
				Remove(o as ProbeItemVM);
			}
			SaveConfiguration();
		}

		private void Vm_ConfigurationChangedEvent(ProbeItemVM sender)
		{
			SaveConfiguration();
		}

		private void Vm_RemoveLinesEvent(ProbeItemVM sender, List<Series> l)
		{
			foreach (Series item in l)
			{
				_chart.Series.Remove(item);
			}
		}

		private void Vm_NewPointEvent(ProbeItemVM sender, Model.Datapoint dp)
		{
			// Points from a sender that fails `Exists()` are dropped.
			if (!sender.Exists())
			{
				return;
			}
			if (!_commonStopWatch.IsRunning)
			{
				_commonStopWatch.Reset();
				_commonStopWatch.Start();
			}
			// Time is read before `Dispatcher.Invoke`, so waiting for the UI thread does not shift
			// the X value.
			double commonTime = _commonStopWatch.Elapsed.TotalSeconds;
			Application.Current.Dispatcher.Invoke(delegate
			{
				// Axis bounds are read inside the UI-thread call; NaN bounds count as 0.
				double maximum = _sharedYAxis.MaximumValue;
				double minimum = _sharedYAxis.MinimumValue;
				sender.AddSeriesData(commonTime, dp);
				if (sender.IsVisible)
				{
					if (double.IsNaN(maximum))
					{
						maximum = 0.0;
					}
					if (double.IsNaN(minimum))
					{
						minimum = 0.0;
					}
					double peak = dp.max * _yscale;
					// Auto mode only widens the range. Example: bounds 0..10 and a point max of 12
					// give a peak of 12.6 and bounds 0..12.6. Equal bounds, as in the very first
					// point of value 0, get a maximum 0.1 above the minimum.
					if (YSpan == "auto")
					{
						double newMaximum = Math.Max(peak, maximum);
						double newMinimum = Math.Min(peak, minimum);
						if (newMaximum == newMinimum)
						{
							newMaximum = newMinimum + 0.1;
						}
						_sharedYAxis.MaximumValue = newMaximum;
						_sharedYAxis.MinimumValue = newMinimum;
					}
					else
					{
						try
						{
							// A fixed span parses `YSpan` with the current culture; text that does
							// not parse leaves the axis unchanged.
							_sharedYAxis.MaximumValue = double.Parse(YSpan);
							_sharedYAxis.MinimumValue = 0.0;
						}
						catch (Exception ex)
						{
							ex.Message.ToString();
						}
					}
					// The X window shows the last `Span` seconds: at 75 s with a span of 60 it
					// covers 15 to 75.
					_sharedXAxis.MaximumValue = commonTime;
					_sharedXAxis.MinimumValue = Math.Max(0.0, commonTime - Span);
					// `2 * SampleRate / 1000` is integer division: a rate of 100 gives 0, so
					// points older than the window minimum go; a rate of 1000 keeps 2 extra units.
					sender.RemovePoints(_sharedXAxis.MinimumValue - 2 * SampleRate / 1000);
				}
				// Logging runs even for hidden probes, still on the UI thread.
				if (sender.IsStillLogging)
				{
					AppendLogFile(sender, dp);
				}
			});
		}

		private void AppendLogFile(ProbeItemVM sender, Model.Datapoint dp)
		{
			string logFilePath = sender.LogFilePath;
			// The column header is written only when the file is first created; the file is then
			// opened and closed for each point.
			if (!File.Exists(logFilePath))
			{
				using (StreamWriter streamWriter = File.CreateText(logFilePath))
				{
					streamWriter.WriteLine(FormatLogHeader());
				}
			}
			using (StreamWriter streamWriter = File.AppendText(logFilePath))
			{
				string value = sender.FormatLogLine(dp);
				streamWriter.WriteLine(value);
			}
			// Advances the probe's sample counter and reports progress as a percentage of
			// `MaxLogSamples`: 50 of 200 gives 25.
			PercentComplete = 100 * sender.TickLogSamples() / sender.MaxLogSamples;
		}

		private string FormatLogHeader()
		{
			// Six columns, matching the "Columns,6" entry of the summary header.
			return "Time (sec), Freq (Hz), X (V/m), Y (V/m), Z (V/m), C (V/m)";
		}

		private string LogHeader(ProbeItemVM item, string filename)
		{
			StringBuilder stringBuilder = new StringBuilder();
			// Date and stop time both come from this moment, while the start time comes from the
			// probe.
			DateTime now = DateTime.Now;
			stringBuilder.AppendLine("Header");
			stringBuilder.AppendLine($"File,{filename}");
			stringBuilder.AppendLine($"Date,{now.ToString("MM/dd/yyyy")}");
			stringBuilder.AppendLine($"StartTime,{item.StartTime.ToString("HH:mm:ss")}");
			stringBuilder.AppendLine($"StopTime,{now.ToString("HH:mm:ss")}");
			stringBuilder.AppendLine($"Probe ID,{item.Diagnostics.ID}");
			stringBuilder.AppendLine($"Probe SN,{item.Diagnostics.SerialNumber}");
			// Invariant formatting keeps decimal points as '.', so values cannot clash with the
			// comma separator; the other lines use the current culture.
			stringBuilder.AppendLine(FormattableString.Invariant($"Temperature,{item.Diagnostics.Temperature}"));
			stringBuilder.AppendLine(FormattableString.Invariant($"Voltage,{item.Diagnostics.Voltage}"));
			stringBuilder.AppendLine($"Sample Rate,{item.Diagnostics.SampleRate}");
			stringBuilder.AppendLine("Test Condition,Sample Data");
			stringBuilder.AppendLine($"Samples,{item.CurrentLogSamples}");
			stringBuilder.AppendLine("Columns,6");
			stringBuilder.AppendLine("Time Units,sec");
			stringBuilder.AppendLine("Voltage Units,V/m");
			stringBuilder.AppendLine("Frequency Units,Hz");
			stringBuilder.AppendLine(FormattableString.Invariant($"X Peak,{item.MaxDataPoint.X}"));
			stringBuilder.AppendLine(FormattableString.Invariant($"Y Peak,{item.MaxDataPoint.Y}"));
			stringBuilder.AppendLine(FormattableString.Invariant($"Z Peak,{item.MaxDataPoint.Z}"));
			stringBuilder.AppendLine(FormattableString.Invariant($"C Peak,{item.MaxDataPoint.I}"));
			stringBuilder.AppendLine("EndHeader");
			stringBuilder.AppendLine("");
			return stringBuilder.ToString();
		}

		private void PrependLogHeader(ProbeItemVM item, string filename, string dir)
		{
			string value = LogHeader(item, filename);
			string path = Path.Combine(dir, filename);
			string text = string.Empty;
			// The whole file is read and rewritten with the header in front; a missing file
			// becomes a header-only file.
			if (File.Exists(path))
			{
				text = File.ReadAllText(path);
			}
			File.WriteAllText(path, value + text);
		}

		private void Vm_UpdateLinesEvent(ProbeItemVM pi)
		{
			AddLines(pi);
		}

		private void EnsureUniqueName(ProbeItemVM vm)
		{
			string text = vm.Name;
			// Renames until no other probe shares the name: "Probe" taken gives "Probe_1", then
			// "Probe_2". The break stops the loop if `Rename` returns the name unchanged.
			while (IsNameUsed(vm))
			{
				text = Rename(text);
				if (vm.Name == text)
				{
					break;
				}
				vm.Name = text;
			}
		}

		private string Rename(string newName, char sep = '_')
		{
			// Numeric parts are dropped wherever they sit. A failed `TryParse` resets `result` to
			// 0, so only a number in the last part counts. Examples: "Probe_1" gives "Probe_2",
			// "1_Probe" gives "Probe_1", and "" gives "_1".
			string[] parts = newName.Split(sep);
			List<string> list = new List<string>();
			int result = 1;
			foreach (string part in parts)
			{
				if (!int.TryParse(part, out result))
				{
					list.Add(part);
				}
			}
			result++;
			list.Add(result.ToString());
			return string.Join("" + sep, list.ToArray());
		}

		private bool IsNameUsed(ProbeItemVM pi)
		{
			string testName = pi.Name;
			// Case-sensitive name comparison against every probe other than `pi` itself.
			return ProbeItems.FirstOrDefault((ProbeItemVM o) => !o.IsSame(pi) && o.Name == testName).Exists();
		}

		public ProbeItemVM SelectedItem
		{
			get
			{
				return _selectedItem;
			}
			set
			{
				_selectedItem = value;
				// Keeps `IsSelected` in step with whether a probe is selected.
				IsSelected = _selectedItem != null;
				base.OnPropertyChanged("SelectedItem");
			}
		}

		public ICommand BrowseLogFolderCommand { get; set; }

		public ICommand RecalcCommand { get; set; }

		public ICommand StartProbeCommand { get; set; }

		public ICommand ShowLogSettingsCommand { get; set; }

		public ICommand StartLogCommand { get; set; }

		public ICommand StartTcpCommand { get; set; }

		public ICommand StopTcpCommand { get; set; }

		public ICommand StopProbeCommand { get; set; }

		public ICommand ZeroProbeCommand { get; set; }

		public ICommand HelpCommand { get; set; }

		public ICommand InfoCommand { get; set; }

		public ICommand AddProbeCommand { get; set; }

		public ICommand RemoveProbeCommand { get; set; }

		public ICommand SaveCommand { get; set; }

		public ICommand EditProbeCommand { get; set; }

		public ICommand OpenCommand { get; set; }

		/// <summary>
		/// The shared axes and legend must be assigned before series are added or points arrive,
		/// since both paths dereference them.
		/// </summary>
		public NumericXAxis _sharedXAxis { get; set; }

		public NumericYAxis _sharedYAxis { get; set; }

		public Legend _xLegend { get; set; }

		public DataTemplate LegendItemTemplate { get; set; }

		private void AddLines(ProbeItemVM pi)
		{
			foreach (Series line in pi.Lines)
			{
				// Series already on the chart are skipped. Scatter series are bound to the shared
				// axes and legend so all probes plot on one scale, while other series are added as
				// they are.
				if (!_chart.Series.Contains(line))
				{
					if (line is ScatterBase)
					{
						ScatterBase scatterBase = line as ScatterBase;
						scatterBase.XAxis = _sharedXAxis;
						scatterBase.YAxis = _sharedYAxis;
						scatterBase.Legend = _xLegend;
						if (LegendItemTemplate.Exists())
						{
							scatterBase.LegendItemTemplate = LegendItemTemplate;
						}
					}
					_chart.Series.Add(line);
				}
			}
		}
	}
}

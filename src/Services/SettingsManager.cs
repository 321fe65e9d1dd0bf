/*
 * Persists AppSettings as indented JSON in a fixed folder under the user's roaming application
 * data directory, creating the folder in the constructor. Load returns defaults when the file is
 * missing, unreadable or deserializes to null. Save logs a failure instead of throwing, so neither
 * call passes exceptions to the caller. MarginSettings holds four integer margins, one instance
 * per print type.
 */
using System;
using System.IO;
using System.Text.Json;

namespace lornenix.Services
{
    public class SettingsManager
    {
        private readonly string _settingsPath;
        private readonly Action<string> _logger;

        public SettingsManager(Action<string> logger)
        {
            _logger = logger;
            
            // Store settings in AppData
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var settingsDir = Path.Combine(appDataPath, "IxleraPrintServer");
            Directory.CreateDirectory(settingsDir);
            
            _settingsPath = Path.Combine(settingsDir, "settings.json");
        }

        /// <summary>
        /// Properties absent from the JSON keep the AppSettings initializer defaults, since
        /// System.Text.Json assigns only the values present in the file.
        /// </summary>
        public AppSettings Load()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    var settings = JsonSerializer.Deserialize<AppSettings>(json);
                    
                    if (settings != null)
                    {
                        _logger("[SETTINGS] Settings loaded successfully");
                        return settings;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger($"[ERROR] Failed to load settings: {ex.Message}");
            }

            _logger("[SETTINGS] Using default settings");
            return new AppSettings();
        }

        /// <summary>
        /// Rewrites the whole file on each call; a failed write is only logged, so the caller gets
        /// no signal that it failed.
        /// </summary>
        public void Save(AppSettings settings)
        {
            try
            {
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions 
                { 
                    WriteIndented = true 
                });
                File.WriteAllText(_settingsPath, json);
                _logger("[SETTINGS] Settings saved successfully");
            }
            catch (Exception ex)
            {
                _logger($"[ERROR] Failed to save settings: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Defaults match the property defaults of PrintQueueManager: LogicId1 equals StripLogicId, and
    /// buffer sizes, grid layout and paper size are the same.
    /// </summary>
    public class AppSettings
    {
        public int ServerPort { get; set; } = 8080;
        public string ServiceName { get; set; } = "Ixlera Print Server";
        
        // Printer settings
        public string? Printer1 { get; set; } // Strips
        public string? Printer2 { get; set; } // Grids
        public string? Printer3 { get; set; } // Standard
        public string? Printer4 { get; set; } // Photo 6x8
        
        // Buffer settings
        public int StripBufferTimeout { get; set; } = 0; // 0 = disabled
        public int GridBufferTimeout { get; set; } = 0;  // 0 = disabled

        // Image processing
        public double ExposureCompensationPercent { get; set; } = 100.0;

        // Logic IDs
        public string LogicId1 { get; set; } = "strip_2x6";
        public int StripBufferSize { get; set; } = 2;
        
        public string LogicId2 { get; set; } = "grid_6x8";
        public string GridPaperSize { get; set; } = "6x8";
        public int GridBufferSize { get; set; } = 4;
        public int GridColumns { get; set; } = 2;
        public int GridRows { get; set; } = 2;
        
        public string LogicId3 { get; set; } = "standard_6x4";
        
        // Startup options
        public bool AutoStartBonjour { get; set; } = true;
        public bool AutoStartServer { get; set; } = true;
        
        // Margin settings per print type
        public MarginSettings StripMargins { get; set; } = new MarginSettings();
        public MarginSettings GridMargins { get; set; } = new MarginSettings();
        public MarginSettings StandardMargins { get; set; } = new MarginSettings();
        public MarginSettings Id68Margins { get; set; } = new MarginSettings();
        
        /// <summary>
        /// Stored next to the integer margins; neither class here converts between units.
        /// </summary>
        public string MarginUnit { get; set; } = "mm"; // mm, cm, in
    }

    public class MarginSettings
    {
        public int Top { get; set; } = 0;
        public int Bottom { get; set; } = 0;
        public int Left { get; set; } = 0;
        public int Right { get; set; } = 0;
    }
}

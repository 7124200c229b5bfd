/*
 * Checks ConfigService persistence in config.json in the test output folder, both through
 * MainViewModel and on a corrupt file. Setting view-model properties alone must save them, since a
 * new ConfigService loads them without any explicit save. A file that is not JSON must load as a
 * default Config.
 */
using System;
using System.IO;
using PrivaRa.ViewModels;
using Xunit;

namespace PrivaRa.Tests;

// portable.config in the test output folder keeps config.json there.
public class SettingsTests
{
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config.json");

    [Fact]
    public void Settings_set_through_the_view_model_are_saved_and_loaded_by_a_new_service()
    {
        // Deleting the file first makes the view model start from defaults rather than from an
        // earlier run.
        File.Delete(ConfigPath);
        var viewModel = new MainViewModel();

        viewModel.LaunchOptions = "-novid -high";
        viewModel.AutoUpdate = false;
        viewModel.CloseOnLaunch = false;

        // Nothing calls a save here, so the property setters must write the file.
        var loaded = new ConfigService().LoadConfig();
        Assert.Equal("-novid -high", loaded.LaunchOptions);
        Assert.False(loaded.AutoUpdate);
        Assert.False(loaded.CloseOnLaunch);
    }

    [Fact]
    public void A_config_that_is_not_json_loads_as_the_defaults()
    {
        // A truncated object that cannot be parsed.
        File.WriteAllText(ConfigPath, "{ not json");

        var loaded = new ConfigService().LoadConfig();

        var defaults = new Config();
        Assert.Equal(defaults.GamePath, loaded.GamePath);
        Assert.Equal(defaults.LaunchOptions, loaded.LaunchOptions);
        // The defaults must have AutoUpdate and CloseOnLaunch both true.
        Assert.True(loaded.AutoUpdate);
        Assert.True(loaded.CloseOnLaunch);
    }
}

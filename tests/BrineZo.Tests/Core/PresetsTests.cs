using System.Text.Json.Nodes;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Wled;

namespace BrineZo.Tests.Core;

/// <summary>WLED commands and the presets body a meter is given.</summary>
public sealed class PresetsTests
{
    [Theory]
    [InlineData(Status.Off, null, 0)]
    [InlineData(Status.Free, 1, 0)]
    [InlineData(Status.OnACall, 4, 3)]
    [InlineData(Status.DoNotDisturb, 7, 6)]
    [InlineData(Status.Camera, 8, 6)]
    public void Each_level_has_its_preset_and_stars(Status level, int? preset, int stars)
    {
        Assert.Equal(preset, Presets.For(level));
        Assert.Equal(stars, MeterLayout.Stars(level));
        if (preset is { } p)
            Assert.Equal(level, Presets.StatusFor(p));
        var face = MeterLayout.Desk.Segments(level, accentLight: true)[0]!;
        Assert.Equal((stars, stars > 0), ((int)face["stop"]!, (bool)face["on"]!));
    }

    [Fact]
    public void Show_recalls_the_preset_with_a_nightlight_and_a_level_without_one_turns_the_light_off()
    {
        Assert.Equal("""{"ps":5,"nl":{"on":true,"dur":2,"mode":0,"tbri":0}}""",
            Commands.ToWire(Commands.Show(Status.InAMeeting, TimeSpan.FromSeconds(90))));
        Assert.Equal("""{"on":false,"nl":{"on":false}}""", Commands.ToWire(Commands.Show(Status.Off, TimeSpan.FromMinutes(1))));
        Assert.Equal(255, (int)Commands.Show(Status.Free, TimeSpan.FromDays(1))["nl"]!["dur"]!);
    }

    [Fact]
    public void The_presets_body_paints_each_level_with_the_look_and_names_it()
    {
        var settings = new AppSettings
        {
            Look = new LookSection { Faces = FacesMode.Different, Rear = new FaceColors { StarColors = ["#010203", "#010203", "#010203", "#010203", "#010203", "#010203"] } },
            Labels = new LabelsSection { Names = new Dictionary<string, string> { ["3"] = "Phone" } },
        };
        var look = settings.Look.ToLook(settings.Labels);

        var body = PresetWriter.Build(MeterLayout.Doorway, look);

        Assert.Equal(["0", "1", "2", "3", "4", "5", "6", "7", "8", "10", "11"], body.Select(p => p.Key));
        var call = body["4"]!;
        Assert.Equal(("Phone", 102, 3), ((string)call["n"]!, (int)call["bri"]!, (int)call["transition"]!));
        Assert.Equal("""[{"id":0,"start":0,"stop":3,"on":true,"fx":0,"sx":128,"ix":128,"col":[[240,200,80],[0,0,0],[0,0,0]]},""" +
                     """{"id":1,"start":6,"stop":9,"on":true,"fx":0,"sx":128,"ix":128,"col":[[1,2,3],[0,0,0],[0,0,0]]},""" +
                     """{"id":2,"start":12,"stop":17,"on":true,"fx":0,"sx":128,"ix":128,"col":[[243,234,216],[0,0,0],[0,0,0]]},""" +
                     """{"id":3,"start":17,"stop":22,"on":true,"fx":0,"sx":128,"ix":128,"col":[[243,234,216],[0,0,0],[0,0,0]]}]""",
            call["seg"]!.ToJsonString());

        var flash = body["8"]!["seg"]![0]!;
        Assert.Equal((1, 233, "[[255,59,85],[74,131,255],[0,0,0]]"), ((int)flash["fx"]!, (int)flash["sx"]!, flash["col"]!.ToJsonString()));
        Assert.Equal(Presets.NextLevelCommand, (string)body["10"]!["win"]!);
        var hold = (JsonObject)body["11"]!.DeepClone();
        Assert.Equal("Free (hold)", (string)hold["n"]!);
        hold["n"] = "Free";
        Assert.True(JsonNode.DeepEquals(body["1"], hold));

        Assert.Equal(10, Commands.SavePresets(body).Count());
        Assert.Equal(11, (int)Commands.SavePresets(body).Last()["psave"]!);
        Assert.Equal(PresetWriter.Fingerprint(body), PresetWriter.Fingerprint(PresetWriter.Build(MeterLayout.Doorway, look)));
        Assert.NotEqual(PresetWriter.Fingerprint(body), PresetWriter.Fingerprint(PresetWriter.Build(MeterLayout.Doorway, look with { BrightnessPercent = 50 })));
    }

    [Theory]
    [InlineData(1, 207)]
    [InlineData(2, 233)]
    [InlineData(9, 241)]
    public void Blink_speed_follows_the_flash_rate_within_its_range(double perSecond, int speed) =>
        Assert.Equal(speed, PresetWriter.BlinkSpeed(perSecond));

    [Fact]
    public void A_preview_of_a_level_without_a_preset_lights_free_and_carries_no_name()
    {
        var preview = PresetWriter.PreviewState(MeterLayout.Desk, new LookSettings(), Status.Off);
        var free = PresetWriter.Build(MeterLayout.Desk, new LookSettings())["1"]!.AsObject();
        free.Remove("n");

        Assert.True(JsonNode.DeepEquals(free, preview));
    }
}

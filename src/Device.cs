/*
 * Holds one device's fields as plain settable values and derives display text from them: a title,
 * a spec line, a running flag and a translated state word.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixvanor;

/// <summary>One device in the library, as shown in the select dialog.</summary>
public sealed class Device
{
    public string Name = "";
    public string Label = "";
    public string Model = "";
    public string Android = "";
    public string State = "";
    public string Country = "";
    public string Ip = "";
    public string NetType = "";
    public string Kind = "";
    public bool Stored;
    public int Uptime;
    /// <summary>
    /// Only ios devices, and physical ones without LiveVideo, cannot stream; any other Kind, empty
    /// included, can.
    /// </summary>
    public bool CanStream => Kind != "ios" && (Kind != "physical" || LiveVideo);

    public int Viewers;
    public bool LiveVideo;

    /// <summary>
    /// Takes the first non-empty of Label, Model and Name.
    /// </summary>
    public string Title => Label.Length > 0 ? Label : Model.Length > 0 ? Model : Name;
    public string Spec => (Android.Length > 0 ? "Android " + Android : "Android") + (Country.Length > 0 ? " · " + Country : "");
    /// <summary>
    /// A device in the error state still counts as running.
    /// </summary>
    public bool Running => State is "running" or "error";
    /// <summary>
    /// Unknown states are shown as their raw text, untranslated.
    /// </summary>
    public string StateWord => State switch
    {
        "running" => L.T("Running"), "starting" => L.T("Starting"), "error" => L.T("Needs attention"),
        "stopped" => L.T(Stored ? "Stored" : "Stopped"), var s => s,
    };
}

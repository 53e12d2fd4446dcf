/*
 * Pairs a display label with a separate value; ToString returns the label for display.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evrovia.Windows;

public sealed class AnswerOption
{
    public string Label{get;init;}="";
    public string Value{get;init;}="";
    public override string ToString()=>Label;
}

/*
 * Enumerates parameter value kinds, from lengths and angles to element ids.
 */
namespace ZALLARIA.RevitPlugin.Operations
{
    public enum ParamKind { Length, Angle, Number, Integer, Text, YesNo, ElementId, Unknown }
}

/*
 * Pairs a value with a label, and ToString returns the label.
 */
using System.Windows.Automation.Peers;

namespace WelvoLia.App.Arayuz;

public sealed record Secenek(object Deger, string Ad)
{
    public override string ToString() => Ad;
}

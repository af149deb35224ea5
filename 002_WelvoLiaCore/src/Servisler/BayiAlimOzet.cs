/*
 * Positional record that bundles three integer counts with a list of string notes.
 */
namespace WelvoLia.Core.Servisler;

public sealed record BayiAlimOzet(int Yeni,int Reddedilen,int DurumGuncellenen,List<string> Notlar);

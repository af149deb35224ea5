namespace WelvoLia.Core.Platform;

/// <summary>Bir sistemin satışa hazır olup olmadığı.</summary>
public enum SistemHazirlik { Hazir }

namespace Selmelin.Learning.Phonics.ViewModels;

/// <summary>Where a letter tag is docked above the word.</summary>
public enum PhonicsTagSpot { A, B, F }

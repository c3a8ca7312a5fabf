using NUnit.Framework;
namespace MmmStudio.Tests;
public class SmokeTests { [Test] public void Runs() => Assert.That(MidiChordNames.TabLabel(new[] { 60, 64, 67 }), Is.EqualTo("C")); }

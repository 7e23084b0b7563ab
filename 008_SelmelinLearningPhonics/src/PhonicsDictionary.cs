/*
 * Supplies one pack URI for the phonics book icon resources, building a new one-element array on
 * each read.
 */
using System.Collections.Generic;
using Selmelin.Learning.Contract;

namespace Selmelin.Learning.Phonics;

public sealed class PhonicsDictionary : IScreenDictionary
{
    public IReadOnlyList<string> Sources => new[]
    {
        "pack://application:,,,/Selmelin.Learning.Phonics;component/Resources/PhonicsBookIcons.xaml"
    };
}

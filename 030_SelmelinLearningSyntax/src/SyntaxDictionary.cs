using System.Collections.Generic;
using Selmelin.Learning.Contract;

namespace Selmelin.Learning.Syntax;

/// <summary>구문 모듈 공통 리소스(스타일 + 이미지 브러시) 소유 — 진입의 IScreenDictionary.</summary>
public sealed class SyntaxDictionary : IScreenDictionary
{
    /// <summary>
    /// The pack URI must name this assembly; the host merges these dictionaries, so a wrong path
    /// fails only at load.
    /// </summary>
    public IReadOnlyList<string> Sources => ["pack://application:,,,/Selmelin.Learning.Syntax;component/Resources/SyntaxStyles.xaml"];
}

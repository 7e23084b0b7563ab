namespace Selmelin.Learning.Library.ViewModels.Phases.Mock;

/// <summary>
/// 지문을 낱말 단위로 자른 조각 — Pre + [Word] + Post(밑줄 단어는 Word 가 뜻·소리를 든다).<br/>
/// 문장·단어 단위로 줄을 자르지 않는다 — 줄은 폭 따라 흐른다(그루핑). 밑줄은 단어에만.
/// </summary>
public sealed record MockPassageChunk(string Pre, MockWordItem? Word, string Post)
{
    /// <summary>
    /// A chunk without Word is plain text and has an empty Post.
    /// </summary>
    public bool   HasWord => Word is not null;
    /// <summary>조각에서 밑줄 단어를 뺀 글자(Pre+Post)</summary>
    public string Plain   => Pre + Post;
}

using Selmelin.Shared.Contracts;
using Selmelin.WPF.Common.Services.Network;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Selmelin.WPF.CentralClient.Services.Network;

/// <summary>
/// 도서 목록·주문에서 쓰는 요청/응답 DTO
/// </summary>
#region [ 도서 목록·주문 요청/응답 DTO ]
/// <summary>
/// 서버 응답 status와 BookListItemDto(도서 목록 항목 Record)로 반환
/// </summary>
public record BookListResult(bool Success, string Status, List<BookListItemDto> Books, string? DefaultAddress = null);

/// <summary>
/// 도서 주문 생성 시 사용할 도서+수량 정보가 담김
/// </summary>
public record BookOrderLineReq(int BookId, int Quantity);

/// <summary>
/// 도서 주문 생성 결과 정보가 담김
/// </summary>
public record BookOrderCreateResult(bool Success, string Status, string? OrderNo = null, int? OrderId = null, int? TotalAmount = null, string? Message = null);

/// <summary>
/// 도서 주문 상세 { BookId = 1, BookTitle = "책 이름", Quantity = 1, UnitPrice = 10000 } 처럼 주문한 도서의 정보가 담겨 있다.
/// </summary>
public record BookOrderLineItemDto(int BookId, string BookTitle, int Quantity, int UnitPrice);

/// <summary>
/// 도서 목록 항목 { BookId = 1, Title = "책 이름", Series = "", Level = "Lv.15", Price = 34000, IsInStock = true, CoverUrl = "url" } 처럼 도서 정보가 담겨 있다.
/// </summary>
public record BookListItemDto(
    int BookId,
    string Title,
    string Series,
    string Level,
    int Price,
    bool IsInStock,
    string CoverUrl,
    string? Area = null);
#endregion

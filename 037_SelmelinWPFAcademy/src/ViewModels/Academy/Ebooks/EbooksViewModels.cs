using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Content.Ebooks;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Ebooks
{
    // =============================================================
    // 1) 화면 전체 제어 학습 ViewModel (화면 전환 허용)
    // =============================================================
    public class EbooksLearningViewModel : BaseViewModel
    {
        private readonly Action _onGoBack;

        public EbookBook Book { get; }

        // 목록으로 복귀 커맨드
        public RelayCommand GoBackCommand { get; }

        public EbooksLearningViewModel(EbookBook book, Action onGoBack)
        {
            Book = book ?? throw new ArgumentNullException(nameof(book));
            _onGoBack = onGoBack ?? throw new ArgumentNullException(nameof(onGoBack));

            // 버튼 클릭 시 GoBack 콜백 실행 (화면 이동 허용)
            GoBackCommand = new RelayCommand(() =>
            {
                _onGoBack.Invoke();
                return Task.CompletedTask;
            });
        }
    }

    // =============================================================
    // 2) 교재 선반 관리 ViewModel (레벨 1~10 이동 및 학습 화면 전환)
    // =============================================================
    
    // 레벨별 교재를 BookOrder 순으로 진열
    public class EbooksShelfViewModel : BaseViewModel
    {
        private int _selectedLevel = 1;
        private EbookBook? _selectedBook;
        
        // 현재 화면에 표시되는 학습 뷰모델 (Parent Frame에서 바인딩함)
        private EbooksLearningViewModel? _currentLearningVm;

        // DB에서 불러온 전체 원본 코스 리스트 저장소
        private readonly List<EbookBook> _allBooks = new();
        /// <summary>
        /// Ten levels, numbered 1 to 10, matching the range loaded by LoadShelfAsync.
        /// </summary>
        public ObservableCollection<int> Levels { get; } = new(Enumerable.Range(1, 10));

        public int SelectedLevel
        {
            get => _selectedLevel;
            set
            {
                if (_selectedLevel == value) return;
                SetProperty(ref _selectedLevel, value);

                // The shelf is refiltered from the cached _allBooks, with no further database
                // query.
                ApplyLevelFilter();
            }
        }

        public RelayCommand<int> SelectLevelCommand { get; }
        public EbookBook? SelectedBook
        {
            get => _selectedBook;
            set => SetProperty(ref _selectedBook, value);
        }

        // 상위 컨테이너(ContentControl)가 바인딩하여 화면을 띄우는 핵심 프로퍼티
        public EbooksLearningViewModel? CurrentLearningVm
        {
            get => _currentLearningVm;
            set => SetProperty(ref _currentLearningVm, value);
        }

        public RelayCommand<EbookBook> SelectBookCommand { get; }

        // 책꽂이에 진열되는 코스들
        public ObservableCollection<EbookBook> Books { get; } = new();

        private readonly ContentDatabaseService _contentDb;

        public EbooksShelfViewModel(ContentDatabaseService contentDb)
        {
            _contentDb = contentDb;

            // 레벨 선택 커맨드
            SelectLevelCommand = new RelayCommand<int>(level =>
            {
                SelectedLevel = level;
            });

            // 책 항목 클릭 시 학습 뷰모델 생성
            SelectBookCommand = new RelayCommand<EbookBook>(book =>
            {
                if (book == null) return;
                
                SelectedBook = book;

                // onGoBack 콜백에 목록 복귀 메서드인 GoBackToShelf 연결
                CurrentLearningVm = new EbooksLearningViewModel(book, GoBackToShelf);
            });
        }

        public async Task LoadShelfAsync()
        {
            // Clearing first keeps a repeated load from listing books twice.
            _allBooks.Clear();

            // 1~10레벨 코스를 순서대로 모두 수집
            for (int level = 1; level <= 10; level++)
            {
                var courses = await _contentDb.GetEbookCoursesAsync(level);
                foreach (var course in courses)
                {
                    _allBooks.Add(course);
                }
            }

            ApplyLevelFilter();
        }


        /// <summary>
        /// Books is rebuilt in place so bindings keep the same collection; books within a level are
        /// sorted by BookOrder.
        /// </summary>
        private void ApplyLevelFilter()
        {
            Books.Clear();

            var filtered = _allBooks
                .Where(b => b.Level == _selectedLevel)
                .OrderBy(b => b.BookOrder);

            foreach (var course in filtered)
            {
                Books.Add(course);
            }
        }
        
        // 학습 화면을 닫고 목록으로 복귀
        private void GoBackToShelf()
        {
            // Setting this to null removes the learning view, so the container shows the shelf
            // again.
            CurrentLearningVm = null;
            SelectedBook = null;
        }
    }
}

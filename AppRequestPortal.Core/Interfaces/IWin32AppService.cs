using AppRequestPortal.Core.Models;

namespace AppRequestPortal.Core.Interfaces;

/// <summary>
/// Win32アプリのパッケージング・Intune登録を管理するサービス
/// </summary>
public interface IWin32AppService
{
    /// <summary>
    /// パッケージングジョブを作成
    /// </summary>
    Task<PackagingJob> CreatePackagingJobAsync(CreatePackagingJobRequest request, string createdBy);

    /// <summary>
    /// パッケージングジョブを取得（JobIdで）
    /// </summary>
    Task<PackagingJob?> GetPackagingJobAsync(string jobId);

    /// <summary>
    /// パッケージングジョブを取得（IDで）
    /// </summary>
    Task<PackagingJob?> GetPackagingJobByIdAsync(int id);

    /// <summary>
    /// パッケージングジョブ一覧を取得
    /// </summary>
    Task<IEnumerable<PackagingJob>> GetPackagingJobsAsync();

    /// <summary>
    /// 最近のパッケージングジョブを取得
    /// </summary>
    Task<IEnumerable<PackagingJob>> GetRecentPackagingJobsAsync(int count = 20);

    /// <summary>
    /// パッケージングジョブのステータスを更新
    /// </summary>
    Task<PackagingJob> UpdatePackagingJobStatusAsync(string jobId, PackagingJobStatus status, string? message = null, string? errorMessage = null);

    /// <summary>
    /// パッケージングを完了（Blob URLとサイズを更新）
    /// </summary>
    Task<PackagingJob> CompletePackagingAsync(string jobId, string blobUrl, long packageSize);

    /// <summary>
    /// パッケージングジョブを失敗としてマーク
    /// </summary>
    Task<PackagingJob> FailPackagingJobAsync(string jobId, string errorMessage);

    /// <summary>
    /// .intunewinファイルからIntune Win32アプリを作成
    /// </summary>
    Task<string> CreateWin32AppInIntuneAsync(string jobId, Stream intunewinStream);

    /// <summary>
    /// パッケージングジョブをキューに追加
    /// </summary>
    Task QueuePackagingJobAsync(PackagingJob job);

    /// <summary>
    /// パッケージングジョブを削除
    /// </summary>
    Task<bool> DeletePackagingJobAsync(string jobId);

    /// <summary>
    /// パッケージングジョブをキャンセル
    /// </summary>
    Task<bool> CancelAndCleanupAsync(string jobId, string reason);

    /// <summary>
    /// キューのメッセージをクリア
    /// </summary>
    Task<int> ClearPackagingQueueAsync();

    /// <summary>
    /// 古いジョブを削除
    /// </summary>
    Task<int> CleanupOldJobsAsync(int keepRecentCount = 100, int maxAgeInDays = 30);
}

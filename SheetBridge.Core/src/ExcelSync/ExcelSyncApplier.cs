using System;
using System.Collections.Generic;
using System.Linq;

namespace SheetBridge.Core.ExcelSync
{
    /// <summary>
    /// Writes parameter values into the model inside one transaction group.
    /// </summary>
    public interface IParameterTransactionApplier
    {
        void BeginTransactionGroup(string groupName);

        SyncApplyCellOutcome ApplyCell(DiffCellChange change);

        void AssimilateTransactionGroup();

        void RollBackTransactionGroup();
    }

    public interface ISheetCreatorTransactionApplier
    {
        SyncApplyCellOutcome CreateNewSheet(NewSheetSpec spec);
    }

    public sealed class ExcelSyncApplier
    {
        public const string TransactionGroupName = "SheetBridge Excel Sync";

        /// <summary>
        /// Applies every Changed cell and, when the applier can create sheets, every new sheet,
        /// then assimilates the group into one undo step. A cell that fails is only counted; an
        /// exception rolls the whole group back and is reported as the fatal error.
        /// </summary>
        public ExcelSyncApplyResult Apply(ExcelDiffReport report, IParameterTransactionApplier applier)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (applier == null) throw new ArgumentNullException(nameof(applier));

            var cellOutcomes = new List<SyncApplyCellOutcome>();
            var sheetOutcomes = new List<SyncApplyCellOutcome>();
            try
            {
                applier.BeginTransactionGroup(TransactionGroupName);
                foreach (DiffCellChange change in report.Changes.Where(c => c.Status == DiffCellStatus.Changed))
                {
                    cellOutcomes.Add(applier.ApplyCell(change));
                }

                if (applier is ISheetCreatorTransactionApplier sheetCreator)
                {
                    foreach (NewSheetSpec spec in report.SheetsToCreate)
                    {
                        sheetOutcomes.Add(sheetCreator.CreateNewSheet(spec));
                    }
                }

                applier.AssimilateTransactionGroup();
            }
            catch (Exception ex)
            {
                applier.RollBackTransactionGroup();
                return new ExcelSyncApplyResult
                {
                    RolledBack = true,
                    FatalError = ex.Message,
                    Outcomes = cellOutcomes.Concat(sheetOutcomes).ToList()
                };
            }

            var outcomes = cellOutcomes.Concat(sheetOutcomes).ToList();
            return new ExcelSyncApplyResult
            {
                Committed = true,
                AppliedCount = cellOutcomes.Count(o => o.Applied),
                CreatedSheetsCount = sheetOutcomes.Count(o => o.Applied),
                SkippedReadOnlyCount = outcomes.Count(o => o.SkippedReadOnlyAtRuntime),
                FailedCount = outcomes.Count(o => !o.Applied && !o.SkippedReadOnlyAtRuntime),
                Outcomes = outcomes
            };
        }
    }
}

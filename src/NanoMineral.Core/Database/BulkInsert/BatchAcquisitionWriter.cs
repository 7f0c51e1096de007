/*
 * Buffers measured points and their quantified elements, then writes them all in Dispose inside
 * one transaction on the context's connection. Nothing reaches the database before Dispose. Points
 * are inserted first, and each gets its new row id back. The element inserts then read that id
 * through element.MeasuredPoint.Id. An element whose point was not enqueued in the same batch uses
 * whatever Id that point already holds.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.NanoMineral.BasicTypes.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;

namespace Rendario.Applications.NanoMineral.Database.BulkInsert
{
    /// <summary>
    /// Collects measured points and their quantified elements, and writes them in one transaction when disposed.
    /// </summary>
    public class BatchAcquisitionWriter : IDisposable
    {
        private readonly XRayDbContext _context;
        private readonly List<MeasuredPoint> _points = new List<MeasuredPoint>();
        private readonly List<QuantifiedElement> _elements = new List<QuantifiedElement>();

        public BatchAcquisitionWriter(XRayDbContext context)
        {
            _context = context;
        }

        public void EnqueueData(IEnumerable<MeasuredPoint> points, IEnumerable<QuantifiedElement> elements)
        {
            _points.AddRange(points);
            _elements.AddRange(elements);
        }

        public void Dispose()
        {
            var connection = _context.DbConnection;
            using (var transaction = connection.BeginTransaction())
            using (var insertPoint = connection.CreateCommand())
            using (var insertElement = connection.CreateCommand())
            {
                // Appending SELECT last_insert_rowid() makes ExecuteScalar return the id that
                // SQLite just assigned, from the same command.
                insertPoint.CommandText = "INSERT INTO MeasuredPoint (TileX, TileY, PixelX, PixelY, XrayIndex, LiveTime, RealTime) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6); SELECT last_insert_rowid()";
                foreach (var point in _points)
                {
                    SetParameters(insertPoint, point.Tile.X, point.Tile.Y, point.Pixel.X, point.Pixel.Y, point.XrayIndex, point.LiveTime, point.RealTime);
                    // Sets the id the element loop below reads, which is why the points loop must
                    // run first.
                    point.Id = Convert.ToInt64(insertPoint.ExecuteScalar());
                }

                insertElement.CommandText = "INSERT INTO QuantifiedElement (MeasuredPointId, AtomicNumber, Concentration) VALUES (@p0, @p1, @p2)";
                foreach (var element in _elements)
                {
                    SetParameters(insertElement, element.MeasuredPoint.Id, element.AtomicNumber, element.Concentration);
                    insertElement.ExecuteNonQuery();
                }

                // If anything throws before this line, the transaction is disposed uncommitted and
                // no row of the batch is kept. The buffers also stay filled, because the clears
                // below are never reached.
                transaction.Commit();
            }

            // Emptied after the commit, so a second Dispose inserts nothing again.
            _points.Clear();
            _elements.Clear();
        }

        private static void SetParameters(System.Data.Common.DbCommand command, params object[] values)
        {
            command.Parameters.Clear();
            for (var i = 0; i < values.Length; i++)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i];
                command.Parameters.Add(parameter);
            }
        }
    }
}

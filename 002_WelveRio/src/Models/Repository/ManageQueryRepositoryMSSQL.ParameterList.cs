/*
 * Replaces the parameter definitions of a saved query and returns the refreshed parameter list
 * together with the query's status text. The method opens a context, checks the caller and the
 * target database, and maps the binding model onto a tQQSQLExec entity that it marks as modified.
 * When ValidateParameterList accepts the list, it deletes the query's creator and exec parameter
 * rows and rebuilds them. Each exec row's SQL type is read from INFORMATION_SCHEMA through
 * _executor, and its name is passed through dbo.fQQMakeValidParameterName. After saving, it
 * reloads the query with its related collections and maps the result to view models.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Data.SqlClient;
using System.Linq;

namespace WelveRio.Models.Repository
{
    public partial class ManageQueryRepositoryMSSQL : ManageQueryRepositoryBase
    {
        private UpdateQueryParametersListViewModel UpdateParameterListMSSQL(UpdateCreatedQueryBindingModel model, string userId)
        {
            // All reads, the header update and the parameter rewrite share this one context, so
            // they are persisted by the single SaveChanges further down; the return value is built
            // before the context is disposed.
            using (SQLServerEQQueryEntities tbl = _sQLServerPELRIMEXDbContext.Create())
            {
                // Only an account with LockoutEnabled false passes this check, and its UserName
                // becomes the ChangedBy value on the query row.
                tQQAspNetUser user = tbl.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // The access check through _utilityWrapper and the IsActive lookup below throw the
                // same message, so a caller cannot tell which of the two rejected the database.
                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                tQQDatabase dbInfo = tbl.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (dbInfo == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                ///Update SQLExec table
                var updatedObj = Mapper.Map<tQQSQLExec>(model);
                // This only builds a query over tQQSQLExecs and does not run it; the row itself is
                // never loaded before it is attached below.
                var query = tbl.tQQSQLExecs.Where(s => s.SQLExecId == updatedObj.SQLExecId);
                if (query == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }
                ///verify if View To use is active
                tQQSQLView sqlView = tbl.tQQSQLViews.Where(a => a.SQLName.Equals(updatedObj.FromObjectName)).FirstOrDefault();
                // The active-status rule applies only when a view named FromObjectName exists and
                // a status row described as Active is found; if either lookup returns null, the
                // check is skipped.
                if (sqlView != null)
                {
                    string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                    var sttActiveData = tbl.tQQStatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                    if (sttActiveData != null)
                    {
                        if (sqlView.StatusId != sttActiveData.StatusId)
                            throw new Exception("View To Use is not active.");
                    }
                }

                // Any selected column moves the query to the AllSaved status, and an empty column
                // list moves it to InProcess; if the matching status row is missing, StatusId
                // keeps whatever the mapper copied from the model.
                if (model.QuerySelectedColumnsList.Count > 0)
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var sttData = tbl.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttData != null)
                    {
                        updatedObj.StatusId = sttData.StatusId;
                    }
                }
                else
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var sttData = tbl.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (sttData != null)
                    {
                        updatedObj.StatusId = sttData.StatusId;
                    }
                }

                // These audit values overwrite anything the mapper set, so ChangedBy always names
                // the verified user.
                updatedObj.ChangedBy = user.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                // Attaching the entity and setting Modified makes Entity Framework write every
                // mapped property on SaveChanges, without first reading the stored row.
                tbl.tQQSQLExecs.Attach(updatedObj);
                tbl.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                // This lookup repeats the earlier user query without the lockout filter; its
                // UserName fills CreatedBy and ChangedBy on every new parameter row.
                var existingUser = tbl.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                // The whole rewrite, including the only SaveChanges in this method, runs only when
                // ValidateParameterList returns true; otherwise nothing is saved here and the
                // method just reloads and returns the stored state.
                if (ValidateParameterList(model.QueryParametersList))
                {
                    //Remove exisiting records which are part of the query
                    var listCreatorParm = tbl.tQQSQLCreatorParams.Where(s => s.SQLExecId == model.SQLExecId).ToList();
                    // Deleting every existing creator and exec parameter row first gives
                    // replace-all semantics, so the sequence numbers below restart at 1 and no
                    // stale rows remain for this SQLExecId.
                    tbl.tQQSQLCreatorParams.RemoveRange(listCreatorParm);
                    var listExecParam = tbl.tQQSQLExecParams.Where(s => s.SQLExecId == model.SQLExecId).ToList();
                    tbl.tQQSQLExecParams.RemoveRange(listExecParam);
                    ///Add Params in SQLCreatorParam table
                    int paramSeq = 1;
                    // Each model entry produces one creator row with CreatorSeq j+1. paramSeq
                    // counts exec rows across all entries: a list entry with MaxEntries 3, then a
                    // range, then an Equals-type entry get ParamSeq 1–3, 4–5 and 6, with
                    // CreatorSeq 1, 2 and 3.
                    for (var j = 0; j < model.QueryParametersList.Count; j++)
                    {
                        // An nvarchar parameter with no length gets -1, the value that is rendered
                        // as "max" when exec parameter types are built.
                        if (model.QueryParametersList[j].IsDataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()))
                        {
                            if (model.QueryParametersList[j].ISMaxChar == null)
                            {
                                model.QueryParametersList[j].ISMaxChar = -1;
                            }
                        }
                        ///SQL CreatorParam Table
                        var creatorParam = Mapper.Map<tQQSQLCreatorParam>(model.QueryParametersList[j]);
                        creatorParam.SQLExecId = model.SQLExecId;
                        creatorParam.CreatorSeq = j + 1;
                        creatorParam.DateLastChanged = DateTime.Now;
                        creatorParam.DateCreated = DateTime.Now;
                        creatorParam.CreatedBy = existingUser.UserName;
                        creatorParam.ChangedBy = existingUser.UserName;
                        // Null/not-null conditions carry no typed value, so the creator row is
                        // forced to varchar(20), matching the exec row built in the last branch.
                        if (creatorParam.ParamType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNullOrNotNull)))
                        {
                            creatorParam.ISDataType = "varchar";
                            creatorParam.ISMaxChar = 20;
                        }

                        tbl.tQQSQLCreatorParams.Add(creatorParam);
                        ///end of SQL CreatorParam Table

                        if (model.QueryParametersList[j].ParamType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListInclude)) ||
                                            model.QueryParametersList[j].ParamType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListExclude)))
                        {
                            // List include and exclude conditions get one exec row per allowed
                            // entry, so MaxEntries 3 yields three rows sharing one CreatorSeq.
                            for (var i = 1; i <= model.QueryParametersList[j].MaxEntries.Value; i++)
                            {
                                ///SQL ExecParam Table
                                var execParam = Mapper.Map<tQQSQLExecParam>(model.QueryParametersList[j]);
                                execParam.SQLExecId = model.SQLExecId;
                                // Each entry is numbered by position, for example "City 1", "City
                                // 2" and "City 3" for column City.
                                execParam.ParamLabel = $"{execParam.ColumnName} {i}";
                                execParam.CreatorSeq = j + 1;
                                execParam.ParamSeq = paramSeq;
                                // Required flags come from MinRequired rather than ParamRequired:
                                // with MinRequired 2 and MaxEntries 3, entries 1 and 2 are
                                // required and entry 3 is not.
                                execParam.IsRequired = (i <= execParam.MinRequired);
                                execParam.IsDataType = execParam.IsDataType == null ? string.Empty : execParam.IsDataType;
                                string paramType = model.QueryParametersList[j].ParamType;
                                // The condition type is matched by its Label, and the stored
                                // ParamType becomes its ConditionTypeDesc; with no match, the
                                // mapped value from the model stays.
                                var pType = tbl.tQQConditionTypes.Where(a => a.Label.Equals(paramType)).FirstOrDefault();
                                if (pType != null)
                                {
                                    execParam.ParamType = pType.ConditionTypeDesc;
                                }

                                // The column's type, length, precision and scale are read from
                                // INFORMATION_SCHEMA, filtered by table and column name only;
                                // FirstOrDefault takes the first matching row.
                                var sql = "select DATA_TYPE as IsDataType,CHARACTER_MAXIMUM_LENGTH as ISMaxChar,cast(NUMERIC_PRECISION as INT) as IsPrecision,NUMERIC_SCALE as IsScale from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @Table and COLUMN_NAME=@Column";
                                var parameters = new SqlParameter[]
                                {
                                    new SqlParameter
                                    {
                                        ParameterName = "@Table",
                                        Value = model.FromObjectName,
                                        Direction = System.Data.ParameterDirection.Input
                                    },
                                    new SqlParameter
                                    {
                                        ParameterName = "@Column",
                                        Value = execParam.ColumnName,
                                        Direction = System.Data.ParameterDirection.Input
                                    }
                                };
                                // A null result means the column was not found in FromObjectName,
                                // and the fallback branch keeps the mapped type.
                                var col = _executor.ExecuteRawQuery<GetQueryParameterColumnInfoViewModel>(sql, parameters).FirstOrDefault();
                                if (col != null)
                                {
                                    execParam.IsDataType = col.IsDataType;
                                    execParam.IsMaxChar = col.IsMaxChar;
                                    execParam.IsPrecision = col.IsPrecision;
                                    execParam.ParamScale = col.IsScale;
                                    // The declared type is built from name and length: nvarchar
                                    // with 50 gives "nvarchar(50)", -1 gives "nvarchar(max)", and
                                    // a null length, as for int, gives just "int".
                                    execParam.ParamDataType = execParam.IsDataType
                                        + (execParam.IsMaxChar == null ? string.Empty : "(" + (execParam.IsMaxChar == -1 ? "max" : execParam.IsMaxChar.ToString()) + ")");
                                }
                                else
                                {
                                    // Any fallback type containing "varchar" becomes
                                    // Nvarchar(max). IsDataType was defaulted to an empty string
                                    // above, so Contains is never called on null here.
                                    if (execParam.IsDataType.Contains("varchar"))
                                    {
                                        execParam.ParamDataType = "Nvarchar(max)";
                                    }
                                    else
                                    {
                                        execParam.ParamDataType = execParam.IsDataType;
                                    }
                                }

                                var sql1 = "SELECT dbo.fQQMakeValidParameterName(@ParamName)";
                                // The database function receives the label joined to CreatorSeq;
                                // "City 2" in creator 1 becomes "City 21". Its result is stored as
                                // the field name and, with an @ prefix, as the SQL parameter name.
                                string validParameter = _executor.ExecuteRawQuery<string>(sql1, new SqlParameter("@ParamName", execParam.ParamLabel + execParam.CreatorSeq)).FirstOrDefault();

                                execParam.ParamFieldName = validParameter;

                                execParam.RealParamName = $"@{validParameter}";

                                execParam.DateLastChanged = DateTime.Now;
                                execParam.DateCreated = DateTime.Now;
                                execParam.CreatedBy = existingUser.UserName;
                                execParam.ChangedBy = existingUser.UserName;
                                // Add only queues the row; nothing is written until SaveChanges
                                // below.
                                tbl.tQQSQLExecParams.Add(execParam);

                                ///end of SQL ExecParam Table
                                paramSeq++;
                            }


                        }
                        else if (model.QueryParametersList[j].ParamType.Equals(Utility.GetEnumDescription(Constants.ConditionType.FromToRange)))
                        {
                            ///SQL ExecParam Table
                            var execParam = Mapper.Map<tQQSQLExecParam>(model.QueryParametersList[j]);
                            execParam.SQLExecId = model.SQLExecId;
                            // A range uses two exec rows: this one is the lower bound, labelled
                            // "From <column>", and its required flag comes from ParamRequired
                            // equalling exactly "Yes".
                            execParam.ParamLabel = $"From {execParam.ColumnName}";
                            execParam.ParamSeq = paramSeq;
                            execParam.CreatorSeq = j + 1;
                            execParam.IsRequired = model.QueryParametersList[j].ParamRequired.Equals("Yes");
                            execParam.IsDataType = execParam.IsDataType == null ? string.Empty : execParam.IsDataType;
                            string paramType = model.QueryParametersList[j].ParamType;
                            var pType = tbl.tQQConditionTypes.Where(a => a.Label.Equals(paramType)).FirstOrDefault();
                            if (pType != null)
                            {
                                execParam.ParamType = pType.ConditionTypeDesc;
                            }

                            var sql = "select DATA_TYPE as IsDataType,CHARACTER_MAXIMUM_LENGTH as ISMaxChar,cast(NUMERIC_PRECISION as INT) as IsPrecision,NUMERIC_SCALE as IsScale from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @Table and COLUMN_NAME=@Column";
                            var parameters = new SqlParameter[]
                            {
                                    new SqlParameter
                                    {
                                        ParameterName = "@Table",
                                        Value = model.FromObjectName,
                                        Direction = System.Data.ParameterDirection.Input
                                    },
                                    new SqlParameter
                                    {
                                        ParameterName = "@Column",
                                        Value = execParam.ColumnName,
                                        Direction = System.Data.ParameterDirection.Input
                                    }
                            };
                            var col = _executor.ExecuteRawQuery<GetQueryParameterColumnInfoViewModel>(sql, parameters).FirstOrDefault();
                            if (col != null)
                            {
                                execParam.IsDataType = col.IsDataType;
                                execParam.IsMaxChar = col.IsMaxChar;
                                execParam.IsPrecision = col.IsPrecision;
                                execParam.ParamScale = col.IsScale;
                                execParam.ParamDataType = execParam.IsDataType
                                    + (execParam.IsMaxChar == null ? string.Empty : "(" + (execParam.IsMaxChar == -1 ? "max" : execParam.IsMaxChar.ToString()) + ")");
                            }
                            else
                            {
                                if (execParam.IsDataType.Contains("varchar"))
                                {
                                    execParam.ParamDataType = "Nvarchar(max)";
                                }
                                else
                                {
                                    execParam.ParamDataType = execParam.IsDataType;
                                }
                            }


                            execParam.DateLastChanged = DateTime.Now;
                            execParam.DateCreated = DateTime.Now;
                            execParam.CreatedBy = existingUser.UserName;
                            execParam.ChangedBy = existingUser.UserName;
                            var sql1 = "SELECT dbo.fQQMakeValidParameterName(@ParamName)";
                            string validParameter = _executor.ExecuteRawQuery<string>(sql1, new SqlParameter("@ParamName", execParam.ParamLabel + execParam.CreatorSeq)).FirstOrDefault();

                            execParam.ParamFieldName = validParameter;

                            execParam.RealParamName = $"@{validParameter}";

                            // The upper bound copies the listed fields from the lower-bound row,
                            // including the resolved types, required flag and CreatorSeq, but gets
                            // its own label, sequence and parameter name.
                            var execParamUpperRange = new tQQSQLExecParam()
                            {
                                SQLExecId = execParam.SQLExecId,
                                ChangedBy = execParam.ChangedBy,
                                ColumnName = execParam.ColumnName,
                                CreatedBy = execParam.CreatedBy,
                                CreatorSeq = execParam.CreatorSeq,
                                DateCreated = execParam.DateCreated,
                                DateLastChanged = execParam.DateLastChanged,
                                IsDataType = execParam.IsDataType,
                                IsMaxChar = execParam.IsMaxChar,
                                IsPrecision = execParam.IsPrecision,
                                IsRequired = execParam.IsRequired,
                                ParamDataType = execParam.ParamDataType,
                                ParamType = execParam.ParamType
                            };

                            execParamUpperRange.ParamLabel = $"To {execParamUpperRange.ColumnName}";
                            // Lower and upper bounds take consecutive sequence numbers, which is
                            // why paramSeq advances by 2 after this branch.
                            execParamUpperRange.ParamSeq = paramSeq + 1;
                            // The "To" label gives a different input to the name function, so the
                            // two bounds get distinct parameter names, for example from "From
                            // Price3" and "To Price3".
                            validParameter = _executor.ExecuteRawQuery<string>(sql1, new SqlParameter("@ParamName", execParamUpperRange.ParamLabel + execParamUpperRange.CreatorSeq)).FirstOrDefault();

                            execParamUpperRange.ParamFieldName = validParameter;

                            execParamUpperRange.RealParamName = $"@{validParameter}";
                            tbl.tQQSQLExecParams.Add(execParam);
                            tbl.tQQSQLExecParams.Add(execParamUpperRange);

                            ///end of SQL ExecParam Table
                            paramSeq = paramSeq + 2;
                        }
                        else
                        {

                            ///SQL ExecParam Table
                            var execParam = Mapper.Map<tQQSQLExecParam>(model.QueryParametersList[j]);
                            execParam.SQLExecId = model.SQLExecId;
                            execParam.ParamSeq = paramSeq;
                            execParam.CreatorSeq = j + 1;
                            execParam.IsRequired = model.QueryParametersList[j].ParamRequired.Equals("Yes");
                            execParam.IsDataType = execParam.IsDataType == null ? string.Empty : execParam.IsDataType;
                            string paramType = model.QueryParametersList[j].ParamType;
                            var pType = tbl.tQQConditionTypes.Where(a => a.Label.Equals(paramType)).FirstOrDefault();
                            if (pType != null)
                            {
                                execParam.ParamType = pType.ConditionTypeDesc;
                            }
                            // The label uses the condition label from the model rather than the
                            // resolved description, for example "Amount Equals".
                            execParam.ParamLabel = execParam.ColumnName + " " + paramType;
                            // Null/not-null conditions skip the schema lookup because they have no
                            // typed value to compare.
                            if (!model.QueryParametersList[j].ParamType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNullOrNotNull)))
                            {

                                var sql = "select DATA_TYPE as IsDataType,CHARACTER_MAXIMUM_LENGTH as ISMaxChar,cast(NUMERIC_PRECISION as INT) as IsPrecision,NUMERIC_SCALE as IsScale from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @Table and COLUMN_NAME=@Column";
                                var parameters = new SqlParameter[]
                                {
                                    new SqlParameter
                                    {
                                        ParameterName = "@Table",
                                        Value = model.FromObjectName,
                                        Direction = System.Data.ParameterDirection.Input
                                    },
                                    new SqlParameter
                                    {
                                        ParameterName = "@Column",
                                        Value = execParam.ColumnName,
                                        Direction = System.Data.ParameterDirection.Input
                                    }
                                };
                                var col = _executor.ExecuteRawQuery<GetQueryParameterColumnInfoViewModel>(sql, parameters).FirstOrDefault();
                                if (col != null)
                                {
                                    execParam.IsDataType = col.IsDataType;
                                    execParam.IsMaxChar = col.IsMaxChar;
                                    execParam.IsPrecision = col.IsPrecision;
                                    execParam.ParamScale = col.IsScale;
                                    execParam.ParamDataType = execParam.IsDataType
                                        + (execParam.IsMaxChar == null ? string.Empty : "(" + (execParam.IsMaxChar == -1 ? "max" : execParam.IsMaxChar.ToString()) + ")");
                                }
                                else
                                {
                                    if (execParam.IsDataType.Contains("varchar"))
                                    {
                                        execParam.ParamDataType = "Nvarchar(max)";
                                    }
                                    else
                                    {
                                        execParam.ParamDataType = execParam.IsDataType;
                                    }
                                }
                            }
                            else
                            {
                                // The fixed type renders as "varchar(20)", the same type given to
                                // the creator row at 108.
                                execParam.IsDataType = "varchar";
                                execParam.IsMaxChar = 20;
                                execParam.ParamDataType = $"{execParam.IsDataType}({execParam.IsMaxChar})";
                            }




                            execParam.DateLastChanged = DateTime.Now;
                            execParam.DateCreated = DateTime.Now;
                            execParam.CreatedBy = existingUser.UserName;
                            execParam.ChangedBy = existingUser.UserName;
                            var sql1 = "SELECT dbo.fQQMakeValidParameterName(@ParamName)";
                            // The name input follows the same label-plus-CreatorSeq rule as the
                            // other branches.
                            string validParameter = _executor.ExecuteRawQuery<string>(sql1, new SqlParameter("@ParamName", execParam.ParamLabel + execParam.CreatorSeq)).FirstOrDefault();

                            execParam.ParamFieldName = validParameter;

                            execParam.RealParamName = $"@{validParameter}";
                            tbl.tQQSQLExecParams.Add(execParam);

                            ///end of SQL ExecParam Table
                            paramSeq++;
                        }


                    }
                    // One SaveChanges writes the header update, the deletions and all new
                    // parameter rows together.
                    tbl.SaveChanges();
                }
                /// Update query Criteria
                var query1 = tbl.tQQSQLExecs.Include("tQQSQLCreatorColumns").Include("tQQSQLCreatorParams").Include("tQQSQLCreatorSortBies")
                    .Include("tQQSQLCreatorStaticWheres").Include("tQQSQLExecParams")
                    .Where(s => s.SQLExecId == model.SQLExecId).FirstOrDefault();
                // The reload includes the related collections so the mapper can build the full
                // detail model; it runs after SaveChanges and so reads the rewritten rows.
                if (query1 == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }
                //Mapping with the Api Models

                GetCreatedQueryDetailViewModel res = Mapper.Map<GetCreatedQueryDetailViewModel>(query1);
                // Rows are ordered by CreatorSeq, and OrderIndex is then the 1-based position in
                // that order: CreatorSeq values 2, 1 and 3 produce OrderIndex 1 for creator 1, 2
                // for creator 2 and 3 for creator 3.
                res.QueryParametersList = res.QueryParametersList.OrderBy(s => s.CreatorSeq).ToList();
                for (var j = 0; j < res.QueryParametersList.Count; j++)
                {
                    res.QueryParametersList[j].OrderIndex = j + 1;
                }
                // The status text comes from the reloaded query's status record, so it shows the
                // AllSaved or InProcess status chosen above once that update has been saved.
                var updatedData = new UpdateQueryParametersListViewModel() { 
                    QueryParametersList = res.QueryParametersList ,
                    QueryStatus = query1.tQQStatu.StatusDescription,
                };
                return updatedData;
            }

        }
    }
}

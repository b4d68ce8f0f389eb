/*
 * Updates a saved query's header and rebuilds its parameter rows in the PostgreSQL store, then
 * returns the refreshed parameter list and the query status. The method first checks the user, the
 * user's link to the database, the database row and, if the source view is registered, that the
 * view is active, throwing an Exception on any failed check. It then maps the incoming model onto
 * the query entity, picks its status and attaches it as modified. When ValidateParameterList
 * accepts the parameter list, it deletes the query's creator and execution parameters and adds new
 * ones, asking the database for column types and generated field names. A single SaveChanges in
 * that branch writes everything. The query is then reloaded with its child collections to build
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using Npgsql;
using AutoMapper;
using System.Data.SqlClient;
using System.Data.Entity;

namespace WelveRio.Models.Repository
{
    public partial class ManageQueryRepositoryPostgreSQL : ManageQueryRepositoryBase
    {
        // PostgreSQL - new
        private UpdateQueryParametersListViewModel UpdateParameterListPostgreSQL(UpdateCreatedQueryBindingModel model, string userId)
        {
            // One context serves every read, removal, attach and add in this method, so the final
            // SaveChanges commits them together; the context is disposed when the using block
            // ends.
            using (PostgreSQLEQQueryEntities eqqueryObj = _postgreSQLEQQDbContext.Create())
            {
                // Check if user id does not exist.
                tQQAspNetUser validUser = eqqueryObj.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled != true);
                // The filter uses LockoutEnabled != true, so a user whose LockoutEnabled is null
                // passes just like one with false; only an explicit true rejects the user.
                if (validUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                

                // Check user-store association
                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    // This link check runs before the database row lookup below, and both failures
                    // throw the same message, so callers cannot tell which check failed.
                    throw new Exception("Database Id is not found or inactive.");
                }

                // Check if Database does not exists or inactive.
                tQQDatabase validDatabase = eqqueryObj.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive == true);
                // IsActive must be exactly true; a row with IsActive false or null counts as
                // missing.
                if (validDatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // Map updated object.
                tQQSQLExec updatedObj = Mapper.Map<tQQSQLExec>(model);

                // Checks if Query Id does not exists.
                var createdQuery = eqqueryObj.tQQSQLExecs.Where(s => s.SQLExecId == updatedObj.SQLExecId);
                if (createdQuery == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }

                //Make sure the View has an active status if exist in tQQSQLView. Else do nothing
                tQQSQLView vieSQLView = eqqueryObj.tQQSQLViews.FirstOrDefault(a => a.SQLName.Equals(updatedObj.FromObjectName));
                // The view row is found by an exact, case-sensitive match of SQLName against
                // FromObjectName. When no row matches, the status check is skipped and the update
                // goes ahead.
                if (vieSQLView != null)
                {
                    // The Active status is looked up through its enum description rather than a
                    // fixed id. If no status row has that description, the view is not checked.
                    string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                    var stt = eqqueryObj.tQQStatuses.FirstOrDefault(a => a.StatusDescription.Equals(sttActiveStr));
                    if (stt != null)
                    {
                        // For example, if Active has StatusId 1 and the view row has StatusId 2,
                        // the update stops here before anything is attached or removed.
                        if (vieSQLView.StatusId != stt.StatusId)
                        {
                            throw new Exception("View To Use is not active.");
                        }
                    }
                }

                // Any selected column sets the query to the AllSaved status; an empty list sets it
                // to InProcess. If the matching status row is missing, StatusId keeps whatever the
                // mapper copied from the model.
                if (model.QuerySelectedColumnsList.Count>0)
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var stt = eqqueryObj.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (stt != null)
                    {
                        updatedObj.StatusId = stt.StatusId;
                    }
                }
                else
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var stt = eqqueryObj.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (stt != null)
                    {
                        updatedObj.StatusId = stt.StatusId;
                    }
                }
                    
                // Mapped Property.
                updatedObj.ChangedBy = validUser.UserName;
                // DateTime.Now is local server time, and every timestamp written in this method
                // uses it.
                updatedObj.DateLastChanged = DateTime.Now;

                // Attaching makes the context track the mapped object as if it were already
                // loaded, without reading the row first.
                eqqueryObj.tQQSQLExecs.Attach(updatedObj);
                // Marking the entry Modified makes SaveChanges update every mapped column of the
                // row from updatedObj, not only the changed ones. That write happens only if the
                // SaveChanges inside the parameter branch runs.
                eqqueryObj.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                // Get the user.
                tQQAspNetUser user = eqqueryObj.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);

                // Remove parameters
                if (ValidateParameterList(model.QueryParametersList))
                {
                    // All existing creator parameters of the query are staged for deletion before
                    // the new set is added, so the update replaces the set rather than merging
                    // into it.
                    List<tQQSQLCreatorParam> tQQSQLCreatorParams = eqqueryObj.tQQSQLCreatorParams
                        .Where(s => s.SQLExecId == model.SQLExecId).ToList();
                    eqqueryObj.tQQSQLCreatorParams.RemoveRange(tQQSQLCreatorParams);

                    // Existing execution parameters are cleared the same way, because each input
                    // item below can expand into one, two or several execution rows.
                    List<tQQSQLExecParam> tQQSQLExecParams = eqqueryObj.tQQSQLExecParams
                        .Where(s => s.SQLExecId == model.SQLExecId).ToList();
                    eqqueryObj.tQQSQLExecParams.RemoveRange(tQQSQLExecParams);


                    // nParamSeq counts execution rows across all inputs, while CreatorSeq is the
                    // input's index plus one. Example: inputs Equals, FromToRange and ListInclude
                    // with MaxEntries 3 give ParamSeq 1; 2 and 3; then 4, 5 and 6, with CreatorSeq
                    // 1, 2 and 3.
                    int nParamSeq = 1;
                    for (int nCntr = 0; nCntr < model.QueryParametersList.Count; nCntr++)
                    {
                        // For nvarchar 
                        if (model.QueryParametersList[nCntr].IsDataType.Equals(Constants.NewColumnDataType.Nvarchar.ToString()))
                        {
                            // The check compares IsDataType with the enum name exactly, so only
                            // that spelling matches.
                            if(model.QueryParametersList[nCntr].ISMaxChar == null)
                            {
                                // This writes -1 into the incoming model item itself, so every
                                // later Mapper.Map of this item in this iteration sees -1 instead
                                // of null.
                                model.QueryParametersList[nCntr].ISMaxChar = -1;
                            }
                        }

                        // Mapped creator parameter.
                        tQQSQLCreatorParam creatorParamObj = Mapper.Map<tQQSQLCreatorParam>(model.QueryParametersList[nCntr]);
                        // The values set here replace whatever the mapper produced, so the link,
                        // order, timestamps and user names always come from this method.
                        creatorParamObj.SQLExecId = model.SQLExecId;
                        creatorParamObj.CreatorSeq = nCntr + 1;
                        creatorParamObj.DateLastChanged = DateTime.Now;
                        creatorParamObj.DateCreated = DateTime.Now;
                        // The user name comes from the second user lookup, which has no lockout
                        // filter, and is used for both CreatedBy and ChangedBy.
                        creatorParamObj.CreatedBy = user.UserName;
                        creatorParamObj.ChangedBy = user.UserName;

                        // This condition will only be possible from parameter window.
                        if(creatorParamObj.ParamType.Equals
                            (Utility.GetEnumDescription(Constants.ConditionType.IsNullOrNotNull)))
                        {
                            // A null or not-null test has no value of the column's own type, so
                            // the creator row gets a fixed varchar of length 20 whatever the
                            // column is.
                            creatorParamObj.ISDataType = "varchar";
                            creatorParamObj.ISMaxChar = 20;
                        }
                        // The add is only staged; nothing is written until the SaveChanges at the
                        // end of the loop.
                        eqqueryObj.tQQSQLCreatorParams.Add(creatorParamObj);

                        // Mapped execution parameter.
                        if (model.QueryParametersList[nCntr].ParamType.Equals
                            (Utility.GetEnumDescription(Constants.ConditionType.ListInclude)) ||
                                model.QueryParametersList[nCntr].ParamType.Equals
                                    (Utility.GetEnumDescription(Constants.ConditionType.ListExclude)))
                        {
                            // For List Include and Exclude. Max Entry much be validated.
                            for (int nIncludeCnt = 1; nIncludeCnt <= model.QueryParametersList[nCntr].MaxEntries.Value; nIncludeCnt++)
                            {
                                // List Include and List Exclude become one execution row per
                                // allowed entry, from 1 to MaxEntries. MaxEntries must have a
                                // value, or reading .Value throws; a value of 0 adds no execution
                                // rows for this input.
                                tQQSQLExecParam execCntrParamObj = Mapper.Map<tQQSQLExecParam>(model.QueryParametersList[nCntr]);
                                execCntrParamObj.SQLExecId = model.SQLExecId;
                                // Labels are numbered by entry, so a column Region with MaxEntries
                                // 3 gives "Region 1", "Region 2" and "Region 3".
                                execCntrParamObj.ParamLabel = execCntrParamObj.ColumnName + " " + nIncludeCnt;
                                execCntrParamObj.CreatorSeq = nCntr + 1;
                                execCntrParamObj.ParamSeq = nParamSeq;
                                // Only the first MinRequired entries are required. For example,
                                // MaxEntries 3 and MinRequired 2 give true, true, false.
                                execCntrParamObj.IsRequired = nIncludeCnt <= execCntrParamObj.MinRequired ? true : false;
                                // A null type is replaced by an empty string so that the
                                // Contains("varchar") fallback below cannot fail on null.
                                execCntrParamObj.IsDataType = execCntrParamObj.IsDataType == null ? string.Empty : execCntrParamObj.IsDataType;

                                // Convert to PostgreSQL label
                                string paramType = model.QueryParametersList[nCntr].ParamType;
                                // The input's ParamType is a display label; the matching condition
                                // type row supplies the description stored for PostgreSQL. With no
                                // matching row, the mapped ParamType is kept.
                                var conditionModel = eqqueryObj.tQQConditionTypes.FirstOrDefault(a => a.Label.Equals(paramType));
                                if (conditionModel != null)
                                {
                                    execCntrParamObj.ParamType = conditionModel.ConditionTypeDesc;
                                }

                                // Retrieve data type 
                                string arg = @"
                                    SELECT 
                                        DATA_TYPE AS ""IsDataType"", 
                                        CHARACTER_MAXIMUM_LENGTH AS ""ISMaxChar"", 
                                        NUMERIC_PRECISION AS ""IsPrecision"", 
                                        NUMERIC_SCALE AS ""IsScale""
                                    FROM information_schema.COLUMNS
                                    WHERE TABLE_NAME = @Table AND COLUMN_NAME = @Column";
                                // Table and column are sent as bound parameters. The filter has no
                                // schema condition, so if the same table name exists in several
                                // schemas, FirstOrDefault takes whichever row comes first.
                                NpgsqlParameter[] cfg = {   
                                    new NpgsqlParameter { ParameterName = "@Table", Value = model.FromObjectName, Direction = System.Data.ParameterDirection.Input },
                                    new NpgsqlParameter { ParameterName = "@Column", Value = execCntrParamObj.ColumnName, Direction = System.Data.ParameterDirection.Input }
                                };

                                // Returns null when the source object has no column by that name,
                                // which selects the fallback branch below.
                                GetQueryParameterColumnInfoViewModel columnInfo = _executor.ExecuteRawQuery<
                                    GetQueryParameterColumnInfoViewModel>(arg, cfg).FirstOrDefault();
                                if (columnInfo != null)
                                {
                                    execCntrParamObj.IsDataType = columnInfo.IsDataType;
                                    execCntrParamObj.IsMaxChar = columnInfo.IsMaxChar;
                                    execCntrParamObj.IsPrecision = columnInfo.IsPrecision;
                                    execCntrParamObj.ParamScale = columnInfo.IsScale;

                                    // The length is added only when CHARACTER_MAXIMUM_LENGTH is
                                    // not null, and -1 is written as 1000. For example, character
                                    // varying with 50 gives "character varying(50)", and integer
                                    // with no length gives "integer".
                                    execCntrParamObj.ParamDataType = execCntrParamObj.IsDataType +
                                        (execCntrParamObj.IsMaxChar == null ? "" :
                                            "(" + (execCntrParamObj.IsMaxChar == -1 ? 1000 : execCntrParamObj.IsMaxChar) + ")");
                                }
                                else
                                {
                                    // Without column info, any type containing varchar gets a
                                    // fixed length of 1000; every other type is used as it is,
                                    // with no length.
                                    if (execCntrParamObj.IsDataType.Contains("varchar"))
                                    {
                                        execCntrParamObj.ParamDataType = "varchar(1000)";
                                    }
                                    else
                                    {
                                        execCntrParamObj.ParamDataType = execCntrParamObj.IsDataType;
                                    }
                                    
                                }



                                // Generate ParamFieldName
                                var sql = "SELECT * FROM public.\"fQQMakeValidParameterName\"(@ParamLabel)";

                                // The label plus CreatorSeq is passed to the database function, so
                                // "Region 2" with CreatorSeq 3 sends "Region 23". The first result
                                // becomes both the field name and the real parameter name.
                                string fieldName = _executor.ExecuteRawQuery<string>(sql,
                                    new NpgsqlParameter("@ParamLabel", execCntrParamObj.ParamLabel + execCntrParamObj.CreatorSeq)).FirstOrDefault();
                                execCntrParamObj.ParamFieldName = fieldName;
                                execCntrParamObj.RealParamName = fieldName;

                                execCntrParamObj.DateLastChanged = DateTime.Now;
                                execCntrParamObj.DateCreated = DateTime.Now;
                                execCntrParamObj.CreatedBy = user.UserName;
                                execCntrParamObj.ChangedBy = user.UserName;
                                // Each list entry is staged as its own execution row that shares
                                // the input's CreatorSeq.
                                eqqueryObj.tQQSQLExecParams.Add(execCntrParamObj);

                                // The shared counter moves on by one per entry, so the next input
                                // starts right after the last entry.
                                nParamSeq += 1;
                            }
                        }
                        else if (model.QueryParametersList[nCntr].ParamType.Equals
                              (Utility.GetEnumDescription(Constants.ConditionType.FromToRange)))
                        {
                            // Create From Parameter.
                            tQQSQLExecParam fromExecParamObj = Mapper.Map<tQQSQLExecParam>(model.QueryParametersList[nCntr]);
                            // A From-To range becomes two execution rows, From and To, with the
                            // same CreatorSeq and consecutive ParamSeq values.
                            fromExecParamObj.SQLExecId = model.SQLExecId;
                            fromExecParamObj.ParamLabel = "From " + fromExecParamObj.ColumnName;
                            fromExecParamObj.ParamSeq = nParamSeq;
                            fromExecParamObj.CreatorSeq = nCntr + 1;
                            // Required only when ParamRequired is exactly "Yes"; the comparison is
                            // case-sensitive, so "yes" counts as not required.
                            fromExecParamObj.IsRequired = model.QueryParametersList[nCntr].ParamRequired.Equals("Yes");
                            fromExecParamObj.IsDataType = fromExecParamObj.IsDataType == null ? string.Empty : fromExecParamObj.IsDataType;

                            // Convert to PostgreSQL label
                            string paramType = model.QueryParametersList[nCntr].ParamType;
                            // Same label-to-description conversion as for list parameters.
                            var conditionModel = eqqueryObj.tQQConditionTypes.FirstOrDefault(a => a.Label.Equals(paramType));
                            if (conditionModel != null)
                            {
                                fromExecParamObj.ParamType = conditionModel.ConditionTypeDesc;
                            }

                            // Retrieve data type 
                            string arg = @"
                                    SELECT 
                                        DATA_TYPE AS ""IsDataType"", 
                                        CHARACTER_MAXIMUM_LENGTH AS ""ISMaxChar"", 
                                        NUMERIC_PRECISION AS ""IsPrecision"", 
                                        NUMERIC_SCALE AS ""IsScale""
                                    FROM information_schema.COLUMNS
                                    WHERE TABLE_NAME = @Table AND COLUMN_NAME = @Column";
                            // The column lookup uses the same information_schema query as the list
                            // branch; only the column name comes from this From row.
                            NpgsqlParameter[] cfg = {
                                    new NpgsqlParameter { ParameterName = "@Table", Value = model.FromObjectName, Direction = System.Data.ParameterDirection.Input },
                                    new NpgsqlParameter { ParameterName = "@Column", Value = fromExecParamObj.ColumnName, Direction = System.Data.ParameterDirection.Input }
                                };

                            GetQueryParameterColumnInfoViewModel columnInfo = _executor.ExecuteRawQuery<
                                GetQueryParameterColumnInfoViewModel>(arg, cfg).FirstOrDefault();

                            // On a match the From row takes the catalogue type, length, precision
                            // and scale, and builds ParamDataType with the same length rule as the
                            // list branch.
                            if (columnInfo != null)
                            {
                                fromExecParamObj.IsDataType = columnInfo.IsDataType;
                                fromExecParamObj.IsMaxChar = columnInfo.IsMaxChar;
                                fromExecParamObj.IsPrecision = columnInfo.IsPrecision;
                                fromExecParamObj.ParamScale = columnInfo.IsScale;

                                fromExecParamObj.ParamDataType = fromExecParamObj.IsDataType +
                                        (fromExecParamObj.IsMaxChar == null ? "" :
                                            "(" + (fromExecParamObj.IsMaxChar == -1 ? 1000 : fromExecParamObj.IsMaxChar) + ")");
                            }
                            else
                            {
                                // Without column info the same fallback applies: varchar types get
                                // length 1000, other types none.
                                if (fromExecParamObj.IsDataType.Contains("varchar"))
                                {
                                    fromExecParamObj.ParamDataType = "varchar(1000)";
                                }
                                else
                                {
                                    fromExecParamObj.ParamDataType = fromExecParamObj.IsDataType;
                                }
                            }

                            fromExecParamObj.DateLastChanged = DateTime.Now;
                            fromExecParamObj.DateCreated = DateTime.Now;
                            fromExecParamObj.CreatedBy = user.UserName;
                            fromExecParamObj.ChangedBy = user.UserName;

                            // Generate ParamFieldName
                            var sql = "SELECT * FROM public.\"fQQMakeValidParameterName\"(@ParamLabel)";

                            // The field name is generated from "From " + column + CreatorSeq, so
                            // "From Price" with CreatorSeq 2 sends "From Price2".
                            string fieldName = _executor.ExecuteRawQuery<string>(sql,
                                new NpgsqlParameter("@ParamLabel", fromExecParamObj.ParamLabel + fromExecParamObj.CreatorSeq)).FirstOrDefault();
                            fromExecParamObj.ParamFieldName = fieldName;
                            fromExecParamObj.RealParamName = fieldName;

                            // Create To Parameter.
                            var toExecParamObj = new tQQSQLExecParam();
                            // The To row is built by hand from the From row, not mapped from the
                            // input. Only the properties set here carry over; others, such as
                            // ParamScale, keep their defaults on the To row.
                            toExecParamObj.SQLExecId = fromExecParamObj.SQLExecId;
                            toExecParamObj.ChangedBy = fromExecParamObj.ChangedBy;
                            toExecParamObj.ColumnName = fromExecParamObj.ColumnName;
                            toExecParamObj.CreatedBy = fromExecParamObj.CreatedBy;
                            toExecParamObj.CreatorSeq = fromExecParamObj.CreatorSeq;
                            toExecParamObj.DateCreated = fromExecParamObj.DateCreated;
                            toExecParamObj.DateLastChanged = fromExecParamObj.DateLastChanged;
                            toExecParamObj.IsDataType = fromExecParamObj.IsDataType;
                            toExecParamObj.IsMaxChar = fromExecParamObj.IsMaxChar;
                            toExecParamObj.IsPrecision = fromExecParamObj.IsPrecision;
                            toExecParamObj.IsRequired = fromExecParamObj.IsRequired;
                            toExecParamObj.ParamDataType = fromExecParamObj.ParamDataType;
                            toExecParamObj.ParamType = fromExecParamObj.ParamType;

                            // Only the label, sequence and generated names differ from the From
                            // row. Its type and required flag stay the same.
                            toExecParamObj.ParamLabel = "To " + toExecParamObj.ColumnName;
                            // If the From row takes ParamSeq 2, the To row takes 3, and the
                            // counter then moves to 4.
                            toExecParamObj.ParamSeq = nParamSeq + 1;

                            // The same SQL text is reused with the To label, so "To Price" with
                            // CreatorSeq 2 sends "To Price2".
                            fieldName = _executor.ExecuteRawQuery<string>(sql,
                                new NpgsqlParameter("@ParamLabel", toExecParamObj.ParamLabel + toExecParamObj.CreatorSeq)).FirstOrDefault();
                            toExecParamObj.ParamFieldName = fieldName;
                            toExecParamObj.RealParamName = fieldName;

                            // From is staged before To. Their ParamSeq values, not the add order,
                            // define their positions.
                            eqqueryObj.tQQSQLExecParams.Add(fromExecParamObj);
                            eqqueryObj.tQQSQLExecParams.Add(toExecParamObj);

                            nParamSeq += 2;
                        }
                        else
                        {
                            // Every other condition type becomes exactly one execution row.
                            tQQSQLExecParam execCntrParamObj = Mapper.Map<tQQSQLExecParam>(model.QueryParametersList[nCntr]);
                            execCntrParamObj.SQLExecId = model.SQLExecId;
                            execCntrParamObj.ParamSeq = nParamSeq;
                            execCntrParamObj.CreatorSeq = nCntr + 1;
                            // Like the range branch, only an exact "Yes" makes the row required.
                            execCntrParamObj.IsRequired = model.QueryParametersList[nCntr].ParamRequired.Equals("Yes");
                            execCntrParamObj.IsDataType = execCntrParamObj.IsDataType == null ? string.Empty :  execCntrParamObj.IsDataType;

                            // Convert to PostgreSQL label
                            string paramType = model.QueryParametersList[nCntr].ParamType;
                            // The stored ParamType comes from the matching condition type row; the
                            // label below still uses the incoming display text.
                            var conditionModel = eqqueryObj.tQQConditionTypes.FirstOrDefault(a => a.Label.Equals(paramType));
                            if (conditionModel != null)
                            {
                                execCntrParamObj.ParamType = conditionModel.ConditionTypeDesc;
                            }
                            // The label uses the incoming ParamType, which equals the matched
                            // row's Label when one exists. For example, it builds "City Equals".
                            execCntrParamObj.ParamLabel = execCntrParamObj.ColumnName + " " + paramType;

                            //Retrieve data type
                            if (!model.QueryParametersList[nCntr].ParamType.Equals(Utility.GetEnumDescription(Constants.ConditionType.IsNullOrNotNull)))
                            {
                                // The catalogue lookup is skipped for null or not-null tests,
                                // which compare no value of the column's type.
                                string arg = @"
                                    SELECT 
                                        DATA_TYPE AS ""IsDataType"", 
                                        CHARACTER_MAXIMUM_LENGTH AS ""ISMaxChar"", 
                                        NUMERIC_PRECISION AS ""IsPrecision"", 
                                        NUMERIC_SCALE AS ""IsScale""
                                    FROM information_schema.COLUMNS
                                    WHERE TABLE_NAME = @Table AND COLUMN_NAME = @Column";
                                NpgsqlParameter[] cfg = {   
                                    new NpgsqlParameter { ParameterName = "@Table", Value = model.FromObjectName, Direction = System.Data.ParameterDirection.Input },
                                    new NpgsqlParameter { ParameterName = "@Column", Value = execCntrParamObj.ColumnName, Direction = System.Data.ParameterDirection.Input }
                                };
                                
                                GetQueryParameterColumnInfoViewModel columnInfo = _executor.ExecuteRawQuery<
                                    GetQueryParameterColumnInfoViewModel>(arg, cfg).FirstOrDefault();
                                // On a match the row takes the catalogue type, length, precision
                                // and scale, with -1 written as length 1000 as in the other
                                // branches.
                                if (columnInfo != null)
                                {
                                    execCntrParamObj.IsDataType = columnInfo.IsDataType;
                                    execCntrParamObj.IsMaxChar = columnInfo.IsMaxChar;
                                    execCntrParamObj.IsPrecision = columnInfo.IsPrecision;
                                    execCntrParamObj.ParamScale = columnInfo.IsScale;

                                    execCntrParamObj.ParamDataType = execCntrParamObj.IsDataType +
                                        (execCntrParamObj.IsMaxChar == null ? "" :
                                            "(" + (execCntrParamObj.IsMaxChar == -1 ? 1000 : execCntrParamObj.IsMaxChar)+")");
                                }
                                else
                                {
                                    // Without column info, varchar types default to length 1000
                                    // and other types keep the mapped type with no length.
                                    if (execCntrParamObj.IsDataType.Contains("varchar"))
                                    {
                                        execCntrParamObj.ParamDataType = "varchar(1000)";
                                    }
                                    else
                                    {
                                        execCntrParamObj.ParamDataType = execCntrParamObj.IsDataType;
                                    }
                                }
                            }
                            else
                            {
                                // Null or not-null tests get a fixed type, matching the creator
                                // row built earlier for the same input.
                                execCntrParamObj.IsDataType = "varchar";
                                execCntrParamObj.IsMaxChar = 20;
                                // Gives "varchar(20)".
                                execCntrParamObj.ParamDataType = execCntrParamObj.IsDataType + "("+execCntrParamObj.IsMaxChar+")";
                            }



                            execCntrParamObj.DateLastChanged = DateTime.Now;
                            execCntrParamObj.DateCreated = DateTime.Now;
                            execCntrParamObj.CreatedBy = user.UserName;
                            execCntrParamObj.ChangedBy = user.UserName;

                            // Generate ParamFieldName
                            var sql = "SELECT * FROM public.\"fQQMakeValidParameterName\"(@ParamLabel)";

                            // The field name is generated from the label plus CreatorSeq; for
                            // example "City Equals" with CreatorSeq 1 sends "City Equals1".
                            string fieldName = _executor.ExecuteRawQuery<string>(sql,
                                new NpgsqlParameter("@ParamLabel", execCntrParamObj.ParamLabel + execCntrParamObj.CreatorSeq)).FirstOrDefault();
                            execCntrParamObj.ParamFieldName = fieldName;
                            execCntrParamObj.RealParamName = fieldName;

                            eqqueryObj.tQQSQLExecParams.Add(execCntrParamObj);
                            // One execution row was added, so the counter moves on by one.
                            nParamSeq += 1;
                        }
                    }
                    // One SaveChanges writes the header update, both deletions and all new rows
                    // together. It runs only when the parameter list passes validation.
                    eqqueryObj.SaveChanges();
                }

                // Map created query detail
                tQQSQLExec createdQueryDetail = eqqueryObj.tQQSQLExecs
                    .Include(s => s.tQQSQLCreatorColumns)
                        .Include(s => s.tQQSQLCreatorParams)
                            .Include(s => s.tQQSQLCreatorSortBies)
                                .Include(s => s.tQQSQLCreatorStaticWheres)
                                    .Include(s => s.tQQSQLExecParams)
                                        .FirstOrDefault(s => s.SQLExecId == model.SQLExecId);

                // A missing query row is reported here, after any staged changes have already been
                // saved.
                if (createdQueryDetail == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }

                // The loaded entity and its included child collections are mapped into the detail
                // view model, which supplies the parameter list returned below.
                var createdQueryDetailResult = Mapper.Map<GetCreatedQueryDetailViewModel>(createdQueryDetail);
                // Ordering by CreatorSeq puts items in input order. LINQ's OrderBy is stable, so
                // items that share a CreatorSeq keep the order they had after mapping.
                createdQueryDetailResult.QueryParametersList = createdQueryDetailResult.QueryParametersList
                    .OrderBy(s => s.CreatorSeq).ToList();

                // Create OrderIndex.
                for(int nCntr =0;nCntr< createdQueryDetailResult.QueryParametersList.Count;nCntr++)
                {
                    // OrderIndex is equal to the starting point instead of using it as a zero-orderedlist.
                    createdQueryDetailResult.QueryParametersList[nCntr].OrderIndex = nCntr + 1;
                }

                // Only the ordered parameter list and the status text are returned; the other
                // detail fields are not passed back to the caller.
                UpdateQueryParametersListViewModel result = new UpdateQueryParametersListViewModel();
                result.QueryParametersList = createdQueryDetailResult.QueryParametersList;
                // The status text is read from the loaded query's status navigation, so it shows
                // the StatusId chosen earlier in this method once it has been saved.
                result.QueryStatus = createdQueryDetail.tQQStatus.StatusDescription;
                return result;
            }
        }
    }
}

/*
 * Times database command execution within the current action. Enter accepts only an IDbCommand
 * with a connection and non-empty text, and only when the call-stack top is not already a DB
 * frame. Init fills an Sql record from the connection and pushes it with FunctionEnter. Leave
 * computes elapsed ticks and adds either a stack trace and explain plan for slow statements or a
 * collected exception on failure. It then stores the Sql and pops the frame.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JalveRel.DB;
using JalveRel.IO;
using static JalveRel.Tool.Constant;
using JalveRel.Metric;
using JalveRel.Tool;
using System.Diagnostics;
using System.Data.Common;

namespace JalveRel.Hook.DB
{
	public class DbCommand
	{
		/// <summary>
		/// Public so the record built in Init stays reachable after Enter returns; both Leave
		/// overloads finish it.
		/// </summary>
		public Sql sql;
		/// <summary>
		/// Kept so Explain can run its plan against the same command that was timed.
		/// </summary>
		private IDbCommand command;

		public void Init(TAction action, string methodName, System.Data.IDbCommand command)
		{
			this.command = command;
			sql  = new Sql();
			sql.MethodName = methodName;
			sql.DBType = DBService.GetDatabaseType(command.Connection);
			sql.HostPort = DBService.GetDBHost(sql.DBType, command.Connection);
			sql.DBName = DBService.GetDBName(command.Connection);
			sql.Statement = DBService.GetCommandText(command, action.Config.action_tracer_record_sql);
			action.FunctionEnter(sql);
		}


		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if (args != null && args.Length >= 1 )
				{
					object dbCommand = args[0];

					if (dbCommand != null && dbCommand is IDbCommand)
					{
						IDbCommand command = (IDbCommand)dbCommand;
						if (command.Connection != null && !string.IsNullOrEmpty(command.CommandText))
						{
							TAction action = TAction.GetContextAction();
							if (action != null)
							{
								Function func = action.CallStackTop;
								// A DB frame already on top means this call is nested inside
								// another recorded command, so no second Sql frame is opened; a
								// null top also skips.
								if (func !=null && func.FunctionType != FunctionType.DB)
								{
									DbCommand wrapper = new DbCommand();
									wrapper.Init(action, methodName, command);
									return wrapper;
								}
							}
						}
					}
				}
            }
			catch (Exception ex)
            {
				Notify.Error(ex.ToString());
			}
			return null;
		}

		public void Leave(object returnValue)
		{
			try
			{
				TAction action = TAction.GetContextAction();
				if (action != null)
				{
					sql.EndTicks = Time.CurrentTicks;
					sql.Metric = Time.DiffTicks(sql.StartTicks, sql.EndTicks);
					var config = action.Config;
					// The stack and plan are captured only when tracing and slow-SQL capture are
					// both on and the duration strictly exceeds the threshold, e.g. 800 against a
					// threshold of 500; a duration equal to the threshold does not qualify.
					if (config != null && config.action_tracer_enabled && config.action_tracer_slow_sql && sql.Metric > config.action_tracer_slow_sql_threshold)
					{
						// Skipping one frame keeps this Leave method out of the captured trace.
						sql.Stack = JsonSerialize.From(new StackTrace(1, true));
						Explain();
					}
					action.SetSQL(sql);
					action.FunctionLeave(sql);
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
		}

		/// <summary>
		/// A slow statement gets an explain plan where its dialect has an explainer for its
		/// operation; a failed explain is only logged.
		/// </summary>
		private void Explain()
		{
			try
			{
				if (sql.DBType == MySQL && ExplainMySQL.IsExplainSupported(sql.Operation))
					using (ExplainBase explain = new ExplainMySQL(command)) explain.RunExplainPlan(sql);
				else if (sql.DBType == SQLServer && ExplainSQLServer.IsExplainSupported(sql.Operation))
					using (ExplainBase explain = new ExplainSQLServer(command)) explain.RunExplainPlan(sql);
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
		}

		public void Leave(Exception exception)
		{
			try
			{
				TAction action = TAction.GetContextAction();
				if (action != null)
				{
					sql.EndTicks = Time.CurrentTicks;
					sql.Metric = Time.DiffTicks(sql.StartTicks, sql.EndTicks);
					// SetSQL runs before the exception is attached. The exception is kept only
					// when error collection is on, with the statement passed as extra text, e.g.
					// ", sql =[SELECT 1]".
					action.SetSQL(sql);
					if (exception != null && action.Config.error_collector_enabled)
					{
						sql.Exception = action.GetUniqueException(exception, ", sql =[" + sql.Statement + "]", false);
					}
					action.FunctionLeave(sql);
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
		}
	}
}

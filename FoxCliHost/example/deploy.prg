*!* Deploys builds of the shop's web site.
*!* Every release is logged in the deploy folder.
*!* @example deploy push 1.4.0 --env test
*!* @exit 5 The target server did not answer
DEFINE CLASS DeployCommand AS Custom OLEPUBLIC

	*!* Pushes a build to an environment
	*!* Copies the build, then restarts the site.
	*!* @tcVersion <version> Version to push
	*!* @tcEnv --env,-e :dev|test|prod =dev Target environment
	*!* @tnRetries --retries :int =3 Attempts before giving up
	*!* @tlDry --dry-run,-n Only show what would be done
	*!* @example deploy push 1.4.0 -e prod --retries 5
	*!* @exit 5 The target server did not answer
	PROCEDURE Push(tcVersion AS String, tcEnv AS String, tnRetries AS Integer, tlDry AS Logical)
		RETURN .T.
	ENDPROC

	*!* Lists the releases of an environment
	*!* @tcEnv --env,-e :dev|test|prod =dev Environment to list
	*!* @tdSince --since :date Only releases from this day on
	*!* @readonly
	PROCEDURE List(tcEnv AS String, tdSince AS Datetime)
		RETURN .T.
	ENDPROC

	*!* Asks before it rolls back, unless --force is given.
	PROCEDURE Rollback(tcVersion, tlForce) HELP "rollback <version>! --force,-f:flag[skip the question] : Rolls back to an earlier version"
		RETURN .T.
	ENDPROC

ENDDEFINE

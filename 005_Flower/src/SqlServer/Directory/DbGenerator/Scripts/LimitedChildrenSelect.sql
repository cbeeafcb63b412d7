SELECT *
FROM
(
/*--ChildrenSelect--*/
) children
WHERE children.[N] >= @Offset /*--LimitFilter--*/
ORDER BY children.[N]

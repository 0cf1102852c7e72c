/*
 * For an article in one specific workflow state, grants the parent of the actor's matching role
 * execute, delegate, approve, reject and view rights by replacing the article's ACLObject. In any
 * other state, or when the loaded role has no ParentId, the model is left unchanged.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Identity.Business;
using GALREVAN.NewsMng.Business.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.News.Business;

public class SetAclArticleBeforePatchService : ISetAclArticleBeforePatchService
{
    private readonly IRoleService _roleService;

    public SetAclArticleBeforePatchService(IRoleService roleService)
    {
        _roleService = roleService;
    }

    [DisableMultipleQueuedItemsFilter]
    public async Task InvokeAsync(Guid applicationId, ArticleBaseModel model, RequestUser actor)
    {
        if (!string.IsNullOrEmpty(model.WorkflowState) && model.WorkflowState == "Chờ TPP PV duyệt")
        {
            var roleCodes = new List<string>
                {"PV_PHONG_KINHTE", "PV_PHONG_CHINHTRI_BANDOC", "PV_PHONG_VANXA"};
            // Stays a new, unloaded RoleModel when none of the actor's roles is listed; its
            // ParentId then decides the check below.
            var currentUserRole = new Identity.Models.Models.RoleModel();

            // Every match reloads the role, so if the actor holds several listed codes, the last
            // one in ListRoles order wins.
            foreach (var roleCode in actor.ListRoles)
            {
                foreach (var item in roleCodes)
                {
                    if (roleCode == item)
                    {
                        currentUserRole = await _roleService.FindRoleAsync(applicationId, item);
                    }
                }
            }

            if (currentUserRole.ParentId != null)
            {
                var parentRole = currentUserRole.ParentId != null ? await _roleService.FindAsync(applicationId, currentUserRole.ParentId ?? Guid.Empty) : null;

                // Any ACLObject already on the model is replaced, not merged, and holds a single
                // parent-role entry keyed by the article id.
                model.ACLObject = new ACLObject()
                {
                    ObjectId = model.Id.ToString(),
                    ACLItems = new List<ACLItem>()
                    {
                        new ACLItem()
                        {
                            ObjectId = currentUserRole.ParentId.ToString(),
                            ObjectCode = parentRole.Code,
                            ObjectType = ObjectType.Role,
                            AccessType = AccessType.Execute | AccessType.Delegate | AccessType.Approve | AccessType.Reject | AccessType.View,
                        }
                    }
                };
            }
            
        }
    }
}
